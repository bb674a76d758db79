/*
 * Drives the manager's windows in-process against a service obtained through Host. The tests open
 * MainForm, ServerSettingsForm and entry forms, call their private handlers by reflection, and
 * check the trees, event list, licence data and saved settings. Dialogs watches for new forms on a
 * background thread and answers each on its own thread. Pump keeps the test thread's message loop
 * turning until an awaited change appears. Most changes are put back in finally blocks or
 * FileGuard scopes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Threading;
using System.Windows.Forms;
using EurekaLicenseLibrary;
using Xunit;

/// <summary>Answers the modal dialogs a GUI job opens, one after another, as a user would.</summary>
sealed class Dialogs
{
    /// <summary>
    /// Guarded by a lock: the watcher thread writes it and Seen copies it on the test thread.
    /// </summary>
    private readonly List<string> seen = new List<string>();
    private readonly Thread thread;

    /// <summary>
    /// Must be built before the action that opens the dialogs. Forms already open now are taken as
    /// known, and the watcher answers only forms that appear later, in the order the answers are
    /// given.
    /// </summary>
    public Dialogs(params Action<Form>[] answers)
    {
        HashSet<Form> known = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        thread = new Thread(() =>
        {
            foreach (Action<Form> answer in answers)
            {
                Form dialog = null;
                // Polls every 50 ms, up to 300 times, so each dialog has about 15 seconds to
                // appear. If one never does, the watcher stops and the remaining answers are
                // dropped.
                for (int i = 0; i < 300 && dialog == null; i++)
                {
                    Thread.Sleep(50);
                    // IsHandleCreated is required because BeginInvoke below needs a window handle.
                    dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !known.Contains(f) && f.Visible && f.IsHandleCreated);
                }
                if (dialog == null) return;
                known.Add(dialog);
                // A message box has no title here: its text tells which one it is.
                string text = dialog.GetType().Name == "MessageBoxForm" ? ":" + Reflect.Get(dialog, "msgbox_text") : "";
                // Joins type name, title and message with colons; a message box with an empty
                // title gives, for example, MessageBoxForm::Release all client's modules?
                lock (seen) seen.Add(dialog.GetType().Name + ":" + dialog.Text + text);
                // The answer runs on the dialog's own thread, because a form may only be touched
                // from the thread that owns it. The watcher moves on without waiting for the
                // answer to finish.
                dialog.BeginInvoke(new Action(() => answer(dialog)));
            }
        }) { IsBackground = true };
        thread.Start();
    }

    public static void Ok(Form f)
    {
        // Setting DialogResult on a modal form closes it and makes ShowDialog return that result.
        f.DialogResult = DialogResult.OK;
    }

    public static void Cancel(Form f)
    {
        f.DialogResult = DialogResult.Cancel;
    }

    public static Action<Form> Enter(string text)
    {
        // Fills the form's name box and confirms through its private ConfirmEntry, as typing and
        // pressing the button would.
        return f =>
        {
            ((TextBox)Reflect.Get(f, "textProjectName")).Text = text;
            Reflect.Call(f, "ConfirmEntry");
        };
    }

    public List<string> Seen()
    {
        // Waits up to 20 seconds for the watcher to answer everything or give up, then returns a
        // copy.
        thread.Join(20000);
        lock (seen) return new List<string>(seen);
    }
}

[Collection("Eureka")]
public class GuiTests
{
    /// <summary>
    /// Reads a private field by reflection and casts it; a wrong type throws InvalidCastException.
    /// </summary>
    static T Field<T>(object form, string name)
    {
        return (T)Reflect.Get(form, name);
    }

    static void Pump(Func<bool> condition, int seconds = 20)
    {
        // With the default 20 seconds this checks up to 400 times, running DoEvents between
        // checks. Work queued on the test thread, which owns the forms, is handled that way. The
        // final assert fails the test if the condition never held.
        for (int i = 0; i < seconds * 20 && !condition(); i++)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }
        Assert.True(condition());
    }

    static MainForm OpenMainForm()
    {
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        Host.ApplySettings();
        ServerSettings.Default.Port = "18030";
        ServerSettings.Default.LicensePath = "/tmp/eureka-test.lic";
        MainForm form = new MainForm();
        // Show followed by one DoEvents lets the handle be created and load-time handlers run
        // before the test inspects the form.
        form.Show();
        Application.DoEvents();
        return form;
    }

    [Fact]
    public void Main_window_opens_with_toolbar_trees_and_the_event_list()
    {
        MainForm form = OpenMainForm();
        try
        {
            Assert.True(Field<ToolStripButton>(form, "toolStripButton1").Enabled);
            Assert.False(Field<ToolStripButton>(form, "toolStripButton2").Enabled);
            Assert.False(Field<ToolStripButton>(form, "toolStripButton4").Enabled);
            Assert.True(Field<ToolStripButton>(form, "toolStripButton3").Enabled);
            Assert.Equal("Clients:", Field<TreeView>(form, "treeView1").Nodes["rootNode"].Text);
            Assert.Equal("Licenses:", Field<TreeView>(form, "treeView2").Nodes["rootNode2"].Text);

            ListView events = Field<ListView>(form, "listView1");
            // The source is created only if missing, so that WriteEntry has a source to write
            // under. An Error entry must then show in red, with its text after Log:.
            if (!EventLog.SourceExists("Eureka License Service")) EventLog.CreateEventSource("Eureka License Service", EventLogReader.LOG);
            EventLog.WriteEntry("Eureka License Service", "Entry from the service", EventLogEntryType.Error);
            Pump(() => events.Items.Cast<ListViewItem>().Any(i => i.Text.EndsWith("Log: Entry from the service") && i.ForeColor == System.Drawing.Color.Red));

            Dialogs about = new Dialogs(Dialogs.Ok);
            Reflect.Call(form, "toolStripButton5_Click", null, EventArgs.Empty);
            // Single also fails if any other dialog appeared.
            Assert.StartsWith("MessageBoxForm::Eureka License Server V.", Assert.Single(about.Seen()));

            // With an empty licence path the start button offers to open the settings instead;
            // cancelling that offer must log the FAULT entry.
            ServerSettings.Default.LicensePath = string.Empty;
            int offerThread = 0;
            Dialogs offer = new Dialogs(f => { offerThread = Thread.CurrentThread.ManagedThreadId; Dialogs.Cancel(f); });
            Reflect.Call(form, "toolStripButton1_Click", null, EventArgs.Empty);
            Pump(() => events.Items.Cast<ListViewItem>().Any(i => i.Text.EndsWith("FAULT - Could not start service due missing Server Settings")));
            Assert.Equal("MessageBoxForm::Server Settings were not defined.\r\nOpen Server Settings?", Assert.Single(offer.Seen()));
            // The offer must come from the test thread, which owns the form, and not from a
            // worker.
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, offerThread);
        }
        finally
        {
            form.Dispose();
        }
    }

    [Fact]
    public void Main_window_opens_whole_when_its_event_source_cannot_be_created()
    {
        // The service has made the log; the manager's own source can't be made beside it (a file stands in its place).
        string eventLog = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
        // A private store under a random temp name holds the service's source. A plain file put
        // where the manager's source would go makes creating that source fail.
        string store = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + store);
        EventLog.CreateEventSource("Eureka License Service", EventLogReader.LOG);
        File.WriteAllText(Path.Combine(store, EventLogReader.LOG, "Eureka License Server"), "");
        // Two OKs are queued and only the first dialog's kind is checked. The form must still come
        // up with its toolbar and trees.
        Dialogs refused = new Dialogs(Dialogs.Ok, Dialogs.Ok);
        MainForm form = null;
        try
        {
            form = OpenMainForm();
            Assert.StartsWith("MessageBoxForm::", refused.Seen().First());
            Assert.True(Field<ToolStripButton>(form, "toolStripButton1").Enabled);
            Assert.Equal("Clients:", Field<TreeView>(form, "treeView1").Nodes["rootNode"].Text);
        }
        finally
        {
            // Puts back the event log setting and removes the private store even when the asserts
            // fail.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", eventLog);
            if (form != null) form.Dispose();
            Directory.Delete(store, true);
        }
    }

    [Fact]
    public void Main_window_shows_clients_and_licences_and_acts_on_them()
    {
        Host host = Host.Get();
        // A version 2 licence with Alpha (two modules), Beta (one) and floating module Scanner at
        // index 7 is what the trees are checked against.
        EurekaLicense lic = Lic.Reset(2);
        Lic.AddLicense(0, "Alpha", new DateTime(2099, 12, 31), "EUREKA_PRO", "OCR");
        Lic.AddLicense(1, "Beta", new DateTime(2099, 12, 31), "GIS");
        lic.GetEurekaFloatingModuleList().Add(new EurekaFloatingModule(0, 7, "Scanner", new DateTime(2099, 12, 31), DateTime.MaxValue, true));
        // Saved and put back in finally, so that nothing set on this static handler carries over
        // into other tests.
        Action<EurekaLicenseServer.EurekaServiceReference.EurekaServiceStatus> previous = EurekaCallbackHandler.StatusChanged;
        MainForm form = OpenMainForm();
        using (Client holder = new Client(host.Port, SslProtocols.Tls))
        using (Client hidden = new Client(host.Port, SslProtocols.Tls))
        using (new FileGuard(ServerSettings.Default.SettingsFile))
        {
            try
            {
                holder.Ask("getmodule Alpha");
                // The hidden client must not be listed: after holder takes Alpha, exactly one
                // client node is expected.
                hidden.Ask("hide");
                Reflect.Call(form, "enableEureka");
                TreeNode clients = Field<TreeView>(form, "treeView1").Nodes[0];
                TreeNode licences = Field<TreeView>(form, "treeView2").Nodes[0];
                Pump(() => clients.Nodes.Count == 1);
                TreeNode client = clients.Nodes[0];
                Assert.Equal("Alpha", client.Nodes[0].Text);
                Assert.Equal(new[] { "EUREKA_PRO", "OCR" }, client.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(new[] { "Alpha", "Beta" }, licences.Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(new[] { 7, 8 }, licences.Nodes.Cast<TreeNode>().Select(n => n.ImageIndex));
                Assert.Equal("Scanner", Field<TreeView>(form, "treeView2").Nodes[1].Nodes[0].Text);

                // Mono raises the event list's entries and the status callbacks on other threads: the window draws them on its own.
                ListView events = Field<ListView>(form, "listView1");
                // Every invalidation of the event list and the client tree records its thread, and
                // all of them must be the test thread, which owns the form.
                List<int> drawing = new List<int>();
                InvalidateEventHandler record = (s, e) => { lock (drawing) drawing.Add(Thread.CurrentThread.ManagedThreadId); };
                events.Invalidated += record;
                Field<TreeView>(form, "treeView1").Invalidated += record;
                // The late client's connection and its disconnect at the end of using move the
                // client count from 1 to 2 and back to 1.
                using (Client late = new Client(host.Port, SslProtocols.Tls))
                {
                    late.Ask("getmodule Beta");
                    Pump(() => clients.Nodes.Count == 2);
                }
                Pump(() => clients.Nodes.Count == 1 && events.Items.Cast<ListViewItem>().Any(i => i.Text.EndsWith(" disconnected")));
                lock (drawing) Assert.Equal(new[] { Thread.CurrentThread.ManagedThreadId }, drawing.Distinct());

                Dialogs unavailable = new Dialogs(Dialogs.Ok);
                // Alpha is held by a client, so renaming it is refused and its name stays.
                Reflect.Call(form, "changeLicenseName", licences.Nodes[0]);
                Assert.Equal("MessageBoxForm::This license is unavailable for changes", Assert.Single(unavailable.Seen()));
                Assert.Equal("Alpha", lic.ModuleLicenses[0].Name);

                LicenseKeyEntryForm empty = new LicenseKeyEntryForm("Beta");
                empty.Show();
                ((TextBox)Reflect.Get(empty, "textProjectName")).Text = " ";
                Dialogs refused = new Dialogs(Dialogs.Ok);
                Reflect.Call(empty, "ConfirmEntry");
                Assert.Equal("MessageBoxForm::Please enter a client name.", Assert.Single(refused.Seen()));
                Assert.NotEqual(DialogResult.OK, empty.DialogResult);
                empty.Dispose();

                Dialogs rename = new Dialogs(Dialogs.Enter("Front desk"));
                // Beta is free, so the rename goes through and reaches the licence object.
                Reflect.Call(form, "changeLicenseName", licences.Nodes[1]);
                Assert.Equal("LicenseKeyEntryForm:Enter client name", Assert.Single(rename.Seen()));
                Assert.Equal("Front desk", lic.ModuleLicenses[1].Name);
                // Aliases are cleared before the F5 refresh, after which the node must read the
                // new name.
                ServerSettings.Default.Aliases.Clear();
                Reflect.Call(form, "treeView_KeyDown", null, new KeyEventArgs(Keys.F5));
                Pump(() => licences.Nodes[1].Text == "Front desk");

                Dialogs release = new Dialogs(Dialogs.Ok);
                // Once confirmed, ClientSessionV1 queues ALL_MODULES and answers the client's next
                // heartbeat with it, so the holder's ping returns MOD_FRL ALL_MODULES.
                Reflect.Call(form, "releaseModules", client);
                Assert.Equal("MessageBoxForm::Release all client's modules?", Assert.Single(release.Seen()));
                Assert.Equal("MOD_FRL ALL_MODULES", holder.Ask("checkping"));
            }
            finally
            {
                // Restores the static handler. The channel is aborted rather than closed, so
                // teardown does not wait on the service.
                EurekaCallbackHandler.StatusChanged = previous;
                ((System.ServiceModel.ICommunicationObject)Reflect.Get(form, "wcfClient")).Abort();
                form.Dispose();
            }
        }
    }

    [Fact]
    public void Password_set_in_the_gui_reaches_the_service_and_the_licence_information()
    {
        Host host = Host.Get();
        EurekaLicense lic = Lic.Reset(2);
        Lic.AddLicense(0, "Alpha", new DateTime(2099, 12, 31), "EUREKA_PRO");
        // A default maintenance date is what the details grid must show as (none).
        lic.ModuleLicenses[0].Maintenance = default(DateTime);
        Action<EurekaLicenseServer.EurekaServiceReference.EurekaServiceStatus> previous = EurekaCallbackHandler.StatusChanged;
        MainForm form = OpenMainForm();
        using (Client holder = new Client(host.Port, SslProtocols.Tls))
        using (new FileGuard(FileGuard.Passwords))
        {
            try
            {
                holder.Ask("getmodule Alpha");
                Assert.Equal("", holder.Ask("getapistatus"));
                Reflect.Call(form, "enableEureka");
                TreeNode alpha = null;
                Pump(() => (alpha = Field<TreeView>(form, "treeView2").Nodes[0].Nodes.Cast<TreeNode>().FirstOrDefault()) != null);
                // The selected licence node is set directly, since no click selects it here.
                typeof(MainForm).GetField("selectedLicenseNode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(form, alpha);

                Dialogs insert = new Dialogs(Dialogs.Enter("secret"), Dialogs.Ok);
                Reflect.Call(form, "insertPasswdToolStripButton_Click", null, EventArgs.Empty);
                // Entering a password is followed by the restart offer. After OK, the holder's API
                // status reads WaitForStatus and the request for guid-0 gets the non-temporary
                // answer.
                Assert.Equal(new[] { "PasswordEntryForm:Enter password", "MessageBoxForm::Password inserted! The Service needs to be restarted, do it now?" }, insert.Seen());
                Assert.Equal("WaitForStatus", holder.Ask("getapistatus"));
                Assert.Equal(EurekaLicenseUtility.KEY_NONTEMP_ANSWER, EurekaLicenseUtility.requestPassword("guid-0"));
                Assert.EndsWith("]0}", host.Server.GetModuleStatus().TrimEnd('|'));
                Assert.Contains("Change password", alpha.ContextMenu.MenuItems.Cast<MenuItem>().Select(m => m.Text));

                LicenseInfo shown = null;
                // The details form is read and closed on its own thread; Seen waits for that
                // before shown is used.
                Dialogs info = new Dialogs(f => { shown = ((LicenseInfoForm)f).GetLicenseInfo(); f.Close(); });
                Reflect.Call(form, "showLicenseDetails", null, EventArgs.Empty);
                info.Seen();
                Assert.Equal(new object[] { "Alpha", "P0", "secret" }, new object[] { shown.LicenseName, shown.ProjectId, shown.Password });
                var properties = System.ComponentModel.TypeDescriptor.GetProperties(shown);
                // The grid must list these display names in this order, with every property
                // read-only.
                Assert.Equal(new[] { "License name", "Expiration", "Maintenance", "Project id", "Password" }, properties.Cast<System.ComponentModel.PropertyDescriptor>().Select(p => p.DisplayName));
                Assert.True(properties.Cast<System.ComponentModel.PropertyDescriptor>().All(p => p.IsReadOnly));
                Assert.Equal("(none)", properties["Maintenance"].Converter.ConvertToString(shown.Maintenance));

                Dialogs html = new Dialogs(Dialogs.Ok);
                // Switching to HTTP also offers a restart; after OK, the holder's API status must
                // read empty.
                Reflect.Call(form, "requestHtmlPage_Click", null, EventArgs.Empty);
                Assert.Equal("MessageBoxForm::Request type changed to HTTP! The Service needs to be restarted, do it now?", Assert.Single(html.Seen()));
                Assert.Equal("", holder.Ask("getapistatus"));
            }
            finally
            {
                EurekaCallbackHandler.StatusChanged = previous;
                ((System.ServiceModel.ICommunicationObject)Reflect.Get(form, "wcfClient")).Abort();
                form.Dispose();
            }
        }
    }

    [Fact]
    public void Server_settings_dialog_shows_and_saves_every_field()
    {
        // FileGuard puts the settings file back when the test ends.
        using (new FileGuard(ServerSettings.Default.SettingsFile))
        {
            Host.ApplySettings();
            ServerSettings.Default.Port = "18030";
            ServerSettings.Default.LicensePath = "/tmp/eureka-test.lic";
            ServerSettings.Default.Save();
            ServerSettingsForm form = new ServerSettingsForm();
            form.Show();
            Assert.Equal("18030", Field<TextBox>(form, "portTextBox").Text);
            // The dialog must show the saved port, the master password box must read master, and
            // the serial type list must hold three entries.
            Assert.Equal("master", Field<TextBox>(form, "masterPasswordTextBox").Text);
            Assert.Equal(new[] { "nw", "4Tune", "Hardware" }, Field<ComboBox>(form, "serialTypeComboBox").Items.Cast<string>());

            Dialogs serial = new Dialogs(Dialogs.Ok);
            Field<Button>(form, "generateHandshakeButton").PerformClick();
            // The handshake button shows the address field's text in a message box.
            Assert.Equal("MessageBoxForm::" + Field<TextBox>(form, "addressTextBox").Text, Assert.Single(serial.Seen()));

            Field<TextBox>(form, "portTextBox").Text = "18500";
            // Cancel must not save: the reloaded file still holds the old port.
            Reflect.Call(form, "OnCancelClick", null, EventArgs.Empty);
            ServerSettings kept = new ServerSettings();
            kept.Load();
            Assert.Equal("18030", kept.Port);

            form = new ServerSettingsForm();
            form.Show();
            Field<TextBox>(form, "portTextBox").Text = "18500";
            Field<TextBox>(form, "monitorPortTextBox").Text = "18501";
            Field<TextBox>(form, "timeoutTextBox").Text = "40";
            Field<TextBox>(form, "keepAliveTimeoutTextBox").Text = "50";
            Field<TextBox>(form, "licensePathTextBox").Text = "/tmp/eureka-other.lic";
            // Index 1 picks 4Tune from the list nw, 4Tune, Hardware.
            Field<ComboBox>(form, "serialTypeComboBox").SelectedIndex = 1;
            Field<CheckBox>(form, "enableProxyCheckBox").Checked = true;
            Field<TextBox>(form, "proxyAddressTextBox").Text = "proxy.local";
            Field<TextBox>(form, "proxyPortTextBox").Text = "3128";
            Field<TextBox>(form, "proxyUsernameTextBox").Text = "bob";
            Field<TextBox>(form, "proxyPasswordTextBox").Text = "pp";
            Field<TextBox>(form, "masterPasswordTextBox").Text = "m2";
            Field<CheckBox>(form, "enableLogCheckBox").Checked = false;
            string address = Field<TextBox>(form, "addressTextBox").Text;
            string networkInterface = Field<ComboBox>(form, "networkInterfaceComboBox").Text;

            Dialogs save = new Dialogs(Dialogs.Ok, Dialogs.Ok);
            // Saving first reports that no handshake could be made, then that the settings were
            // saved; both boxes get OK.
            Reflect.Call(form, "OnSaveClick", null, EventArgs.Empty);
            Assert.Equal(new[] { "MessageBoxForm::The handshake could not be generated.", "MessageBoxForm::Eureka Settings was saved, please restart the EurekaLicenseServer Service" }, save.Seen());
            ServerSettings r = new ServerSettings();
            r.Load();
            // Every field is checked after reload. Language was not touched and keeps English
            // (US), and the certificate file stays the one Host uses.
            Assert.Equal(new object[] { networkInterface, address, "18500", "18501", "40", "50", "/tmp/eureka-other.lic", "4Tune", "English (US)", true, "proxy.local", "3128", "bob", "pp", "m2", false, Host.CertificateFile },
                new object[] { r.NetworkInterface, r.Address, r.Port, r.MonitorPort, r.Timeout, r.TimeoutKA, r.LicensePath, r.SerialType, r.Language, r.UseProxy, r.ProxyAddress, r.ProxyPort, r.ProxyUsername, r.ProxyPassword, r.EuMasterPassword, r.EnableLog, r.CertificateFile });
            // Saving changed the shared in-memory settings, so they are reapplied and logging is
            // turned back on for the tests that follow.
            Host.ApplySettings();
            ServerSettings.Default.EnableLog = true;
        }
    }
}
