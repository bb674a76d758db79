/*
 * Windows Forms tray application that starts, stops and restarts a Windows service through
 * ServiceController and, while the service runs, holds a WCF duplex client that subscribes for
 * status callbacks and shows clients, licenses and floating modules in two tree views. Service
 * control runs on BackgroundWorker threads that set the shared serviceRunning flag; their
 * completion handlers then call enableEureka or disableEureka on the UI thread, which toggle
 * toolbar and tray menu items and build or tear down the WCF client. Status comes from callbacks
 * and from explicit GetStatus calls, and both go through UpdateStatus, while a thread-pool timer
 * pings KeepAlive every five seconds and drops the UI into the stopped state when the ping throws.
 * Event-log entries written by the form are echoed into a list view, and per-license passwords are
 * kept in a text file of guid=password lines under the machine-wide application data folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using EurekaLicenseServer.EurekaServiceReference;
using ServiceController = System.ServiceProcess.ServiceController;
using System.Globalization;
using EurekaLicenseLibrary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.ServiceProcess;

/// <summary>
/// Methods reached from worker, timer or WCF callback threads (disableEureka, enableEureka,
/// UpdateStatus, eventLog1_EntryWritten) check InvokeRequired and re-post themselves, because
/// controls may only be touched on the UI thread.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Bound to the service named in ServerSettings; the code calls Refresh before each Status
    /// check so it reads the current state rather than an earlier one.
    /// </summary>
    private ServiceController serviceController;
    private object syncRoot = new object();
    /// <summary>
    /// Duplex proxy recreated by startClient and set to null after a clean Unsubscribe and Close in
    /// stopWorker_DoWork and MainForm_FormClosing; other paths test it for null and Opened before
    /// each call.
    /// </summary>
    private EurekaWcfServiceClient wcfClient;
    /// <summary>
    /// Kept in a field so the object handed to InstanceContext stays referenced; status changes
    /// reach the form through the static StatusChanged event, not through this instance.
    /// </summary>
    private IEurekaWcfServiceCallback callbackHandler;

    /// <summary>
    /// Set by mouse clicks on the trees and read later by context-menu and F2 handlers, so they
    /// hold whatever node was clicked last, or null when the click hit empty space.
    /// </summary>
    private TreeNode selectedClientNode, selectedLicenseNode;

    /// <summary>
    /// Thread-pool timer created by the start and stop workers with a 5000 ms period and disposed
    /// by disableEureka; its callback runs off the UI thread.
    /// </summary>
    private System.Threading.Timer keepAliveTimer;
    /// <summary>
    /// Written by worker and timer threads and read by worker_RunWorkerCompleted on the UI thread
    /// to choose between enableEureka and disableEureka.
    /// </summary>
    private bool serviceRunning = false;

    /// <summary>
    /// Last status applied by UpdateStatus; used to drop out-of-date callbacks and, by position, to
    /// map a license tree node's Index to its ModuleLicenses entry.
    /// </summary>
    private EurekaServiceStatus lastStatus;

    private IContainer components;
    private NotifyIcon notifyIcon1;
    private EventLog eventLog1;
    private TreeView treeView1;
    private ToolStrip toolStrip1;
    private ToolStripButton toolStripButton1;
    private ToolStripButton toolStripButton2;
    private ToolStripButton toolStripButton4;
    private ToolStripButton toolStripButton3;
    private TreeView treeView2;
    private ListView listView1;
    private ColumnHeader columnHeader1;
    private ToolStripButton toolStripButton5;
    private BackgroundWorker startWorker;
    private BackgroundWorker stopWorker;
    private BackgroundWorker restartWorker;

    private static string commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    private static string dataFolderPath = Path.Combine(commonAppDataPath, "EurekaSip");
    /// <summary>
    /// Password map file in a subfolder of the common application data folder;
    /// insertPasswdToolStripButton_Click creates the folder and file on first use.
    /// </summary>
    private static string passwordMapPath = Path.Combine(dataFolderPath, "id.txt");

    private string appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

    private static int queryEndSessionMessage = 17; //WM_QUERYENDSESSION
    /// <summary>
    /// Set by WndProc when the session is ending and reset in MainForm_FormClosing.
    /// </summary>
    private static bool shutdownRequested = false;

// ReSharper disable InconsistentNaming
    [DllImport("user32.dll")]
    public static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);
// ReSharper restore InconsistentNaming

    public delegate void UiInvoker();

    /// <summary>
    /// Order matters: the event source must exist before InitializeComponent binds eventLog1 to it
    /// and before the first LogLicenseEvent, and SetUILanguage must run before any localized text
    /// is read. The tray menu built here has fixed positions 0 to 5, which disableEureka,
    /// enableEureka and RefreshUITexts address by index. Any exception is shown in a message box
    /// and construction still returns.
    /// </summary>
    public MainForm()
    {
        try
        {
            // Formatting culture is pinned to en-US; SetUILanguage below overrides only the UI
            // culture from settings.
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-US");
            Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("en-US");

            try
            {
                // Checking and creating an event source usually needs administrative rights; a
                // failure is reported but start-up continues.
                bool logExistent = EventLog.Exists("Eureka License Event Log");
                bool sourceExistent = EventLog.SourceExists("Eureka License Server");

                if (!logExistent || !sourceExistent)
                    EventLog.CreateEventSource("Eureka License Server", "Eureka License Event Log");
            }
            catch (Exception er)
            {
                MessageBox.Show(er.Message);
            }

            SetUILanguage();
            InitializeComponent();

            ContextMenu notifyContextMenu = new ContextMenu();
            notifyContextMenu.MenuItems.Add(LocalizedText.GetLocalizedString("Start Service"), toolStripButton1_Click);
            notifyContextMenu.MenuItems.Add(LocalizedText.GetLocalizedString("Stop Service"), toolStripButton2_Click);
            notifyContextMenu.MenuItems.Add(LocalizedText.GetLocalizedString("Restart"), toolStripButton4_Click);
            notifyContextMenu.MenuItems.Add(LocalizedText.GetLocalizedString("Server") + " Settings", toolStripButton3_Click);
            notifyContextMenu.MenuItems.Add("-");
            notifyContextMenu.MenuItems.Add(LocalizedText.GetLocalizedString("Exit"), notifyMenuExit);

            // Stop starts disabled; enableEureka or disableEureka below then sets each of the
            // first four items again.
            notifyContextMenu.MenuItems[1].Enabled = false;

            notifyIcon1.ContextMenu = notifyContextMenu;
            notifyIcon1.Visible = false;

            // Initial UI state follows the service: any status other than Stopped, pending states
            // included, counts as running, and enableEureka connects the WCF client at once.
            serviceController = new ServiceController(ServerSettings.Default.ServiceName);
            serviceController.Refresh();

            if (serviceController.Status == ServiceControllerStatus.Stopped)
            {
                disableEureka();
                serviceRunning = false;
            }
            else
            {
                enableEureka();
                serviceRunning = true;
            }

            RefreshUITexts();
            LogLicenseEvent("Eureka License Server v." + appVersion);
        }
        catch (Exception er) 
        {
            MessageBox.Show(er.Message);
        }
    }

    /// <summary>
    /// Runs after the form is first displayed, so the settings prompt appears over a visible
    /// window.
    /// </summary>
    private void MainForm_Shown(object s, EventArgs e)
    {
        CheckServerSettings();
    }
    /// <summary>
    /// Prompts only when CheckSettings reports incomplete settings; choosing Cancel leaves them
    /// unset, which startWorker_DoWork then treats as a failed start.
    /// </summary>
    private void CheckServerSettings()
    {
        if (!ServerSettings.Default.CheckSettings())
        {
            if (DialogResult.OK == MessageBox.Show(LocalizedText.GetLocalizedString("Server Settings were not defined.\r\nOpen Server Settings?"), string.Empty, MessageBoxButtons.OKCancel, MessageBoxIcon.Question))
            {
                Logger.Log("INFO", "Server", "Opening Server Settings change Window");
                WindowState = FormWindowState.Normal;
                ServerSettingsForm sw = new ServerSettingsForm();
                if (DialogResult.OK == sw.ShowDialog())
                {
                    RefreshUITexts();
                }
            }
        }
    }

    private void scrollDown()
    {
        ShowScrollBar(listView1.Handle, 0, false);
    }

    private void toDown()
    {
        ShowScrollBar(listView1.Handle, 1, true);
    }
    /// <summary>
    /// Exit from the tray menu: unsubscribes the callback if the channel is open, removes the tray
    /// icon, and calls Application.Exit even when unsubscribing throws.
    /// </summary>
    private void notifyMenuExit(object s, EventArgs e)
    {
        try
        {
            if (wcfClient != null && wcfClient.State == CommunicationState.Opened)
                wcfClient.UnsubscribeClient();

            notifyIcon1.Dispose();
        }
        catch (CommunicationObjectFaultedException communicationObjectFaultedException)
        {
            LogLicenseEvent("FAULT - Trying to close connection.", EventLogEntryType.Error);
            Logger.Log("ERROR", "Server", communicationObjectFaultedException.Message);
        }
        catch (Exception ex)
        {
            LogLicenseEvent("FAULT - Trying to close connection.", EventLogEntryType.Error);
            Logger.Log("ERROR", "Server", ex.Message);
        }
        Application.Exit();
    }

    /// <summary>
    /// Each entry goes both to the Windows event log, which also feeds listView1 through
    /// eventLog1_EntryWritten, and to Logger.
    /// </summary>
    private void LogLicenseEvent(string message)
    {
        eventLog1.WriteEntry(message);
        Logger.Log(EventLogEntryType.Information.ToString(), "Server", message);
    }

    /// <summary>
    /// The explicit entry type also decides the row colour and icon chosen in
    /// eventLog1_EntryWritten.
    /// </summary>
    private void LogLicenseEvent(string message, EventLogEntryType eventLogEntryType)
    {
        eventLog1.WriteEntry(message, eventLogEntryType);
        Logger.Log(eventLogEntryType.ToString(), "Server", message);
    }
    /// <summary>
    /// Minimising sends the app to the tray: the window is hidden and only the notify icon remains;
    /// any other size change hides the icon again.
    /// </summary>
    private void MainForm_Resize(object s, EventArgs e)
    {
        if (WindowState == FormWindowState.Minimized)
        {
            Hide();
            notifyIcon1.Visible = true;
            return;
        }
        notifyIcon1.Visible = false;
    }

    /// <summary>
    /// Restores from the tray; setting WindowState after Show raises Resize, which also hides the
    /// icon.
    /// </summary>
    private void notifyIcon1_MouseDoubleClick(object s, MouseEventArgs e)
    {
        Show();
        WindowState = FormWindowState.Normal;
        notifyIcon1.Visible = false;
    }

    /// <summary>
    /// Runs on a worker thread for both Stop and Restart. It first unsubscribes and closes the WCF
    /// client so the subscription is withdrawn before the service goes down, then stops the service
    /// and waits up to 10 s for Stopped. Every path ends with serviceRunning false, so the
    /// completion handler shows the stopped state even after a timeout or error.
    /// </summary>
    private void stopWorker_DoWork(object s, DoWorkEventArgs e)
    {
        try
        {
            if (wcfClient != null && wcfClient.State == CommunicationState.Opened)
            {
                wcfClient.UnsubscribeClient();
                wcfClient.Close();
                // Nulling the proxy makes the next enableEureka build a new one through
                // startClient.
                wcfClient = null;
            }
        }

        catch (EndpointNotFoundException endPointEx)
        {
            LogLicenseEvent("FAULT - No License Service Endpoint to stop.", EventLogEntryType.Error);
            Logger.Log("ERROR", "Server", endPointEx.Message);
            serviceRunning = false;
        }
        catch (Exception ex)
        {
            LogLicenseEvent("FAULT - Error on stop service procedure.", EventLogEntryType.Error);
            Logger.Log("ERROR", "Server", ex.Message);
            serviceRunning = false;
        }

        try
        {
            serviceController.Refresh();
            // Stop is only requested from Running; a service in a pending state is just waited on.
            if (serviceController.Status == ServiceControllerStatus.Running)
                serviceController.Stop();

            // Before the 10 s wait a fresh keep-alive timer is started; disableEureka, run from
            // the completion handler, disposes it again.
            if (serviceController.Status != ServiceControllerStatus.Stopped)
            {
                if (keepAliveTimer != null)
                    keepAliveTimer.Dispose();
                keepAliveTimer = new System.Threading.Timer(keepAliveCallback, null, 0, 5000);
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
            }
            serviceRunning = false;
        }
        catch (System.ServiceProcess.TimeoutException toutEx)
        {
            Logger.Log("ERROR", "Server", "Timeout - Could not stop License Service");
            Logger.Log("ERROR", "Server", toutEx.Message);
            serviceRunning = false;
        }
        catch (Exception ex)
        {
            LogLicenseEvent("FAULT - Error on stop service procedure.", EventLogEntryType.Error);
            Logger.Log("ERROR", "Server", ex.Message);
            serviceRunning = false;
        }

    }

    /// <summary>
    /// Runs on a worker thread. The settings check is marshalled to the UI thread with Invoke
    /// because it may open dialogs, and the settings are re-checked here, so cancelling the prompt
    /// aborts the start with serviceRunning false. A service still stopping gets 10 s to reach
    /// Stopped before Start, then up to 60 s to reach Running before a timeout is logged.
    /// </summary>
    private void startWorker_DoWork(object s, DoWorkEventArgs e)
    {
        Invoke(new UiInvoker(CheckServerSettings));
        if (!ServerSettings.Default.CheckSettings())
        {
            LogLicenseEvent("FAULT - Could not start service due missing Server Settings");
            serviceRunning = false;
            return;
        }

        try
        {
            serviceController.Refresh();
            // When the service is already running, no Start is issued and no new keep-alive timer
            // is created, yet serviceRunning still becomes true.
            if (serviceController.Status != ServiceControllerStatus.Running)
            {
                if (serviceController.Status == ServiceControllerStatus.StopPending)
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                serviceController.Start();
                serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                if (keepAliveTimer != null)
                    keepAliveTimer.Dispose();
                keepAliveTimer = new System.Threading.Timer(keepAliveCallback, null, 0, 5000);
            }
            serviceRunning = true;
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            LogLicenseEvent("FAULT - Timeout - Could not start License Service.", EventLogEntryType.Error);
            serviceRunning = false;
        }
        catch (Exception ex)
        {
            LogLicenseEvent(ex.Message, EventLogEntryType.Error);
            serviceRunning = false;
        }
    }

    /// <summary>
    /// Completion for start and stop, run on the UI thread: restores cursor, form and toolbar, then
    /// applies the state recorded in serviceRunning.
    /// </summary>
    private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        Cursor = Cursors.Default;
        Enabled = true;
        toolStrip1.Enabled = true;
        if (serviceRunning)
            enableEureka();
        else
            disableEureka();
    }

    /// <summary>
    /// Restart is the stop work (restartWorker also runs stopWorker_DoWork) followed by this start;
    /// the toolbar stays disabled until worker_RunWorkerCompleted runs for startWorker.
    /// </summary>
    private void restartWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        startWorker.RunWorkerAsync();
    }

    /// <summary>
    /// Stopped state: only Start and Settings are enabled on toolbar and tray menu, both trees lose
    /// their children while root nodes stay, and the keep-alive timer is disposed. Can be reached
    /// from the timer thread, hence the Invoke re-entry.
    /// </summary>
    private void disableEureka()
    {
        if (InvokeRequired)
        {
            Invoke(new UiInvoker(disableEureka));
            return;
        }

        toolStripButton1.Enabled = true;
        toolStripButton2.Enabled = false;
        toolStripButton3.Enabled = true;
        toolStripButton4.Enabled = false;

        notifyIcon1.ContextMenu.MenuItems[0].Enabled = true;
        notifyIcon1.ContextMenu.MenuItems[1].Enabled = false;
        notifyIcon1.ContextMenu.MenuItems[2].Enabled = false;
        notifyIcon1.ContextMenu.MenuItems[3].Enabled = true;

        if (notifyIcon1.Icon != null)
            notifyIcon1.Icon.Dispose();
        // A relative icon path is resolved against the process's current directory.
        notifyIcon1.Icon = new Icon("Eureka_stop.ico");

        treeView1.Nodes[0].Nodes.Clear();

        foreach (TreeNode node in treeView2.Nodes)
        {
            node.Nodes.Clear();
        }

        if (keepAliveTimer != null)
            keepAliveTimer.Dispose();
    }

    /// <summary>
    /// Running state: builds and subscribes a new WCF client first, then enables Stop, Restart and
    /// Settings and disables Start.
    /// </summary>
    private void enableEureka()
    {
        if (InvokeRequired)
        {
            Invoke(new UiInvoker(enableEureka));
            return;
        }

        startClient();

        toolStripButton1.Enabled = false;
        toolStripButton2.Enabled = true;
        toolStripButton3.Enabled = true;
        toolStripButton4.Enabled = true;

        notifyIcon1.ContextMenu.MenuItems[0].Enabled = false;
        notifyIcon1.ContextMenu.MenuItems[1].Enabled = true;
        notifyIcon1.ContextMenu.MenuItems[2].Enabled = true;
        notifyIcon1.ContextMenu.MenuItems[3].Enabled = true;
        if (notifyIcon1.Icon != null)
            notifyIcon1.Icon.Dispose();
        notifyIcon1.Icon = new Icon("EurekaLicenseServer.ico");

        Cursor = Cursors.Default;
        Enabled = true;
    }

    /// <summary>
    /// Creates a new callback handler and proxy on each call. The static StatusChanged handler is
    /// removed before being added, so repeated calls leave a single UpdateStatus subscription from
    /// this form. A fresh proxy is in the Created state, so SubscribeClient is its first call and
    /// opens the channel; updateClients then fetches a full status. Failures are only logged,
    /// leaving the form without a subscription.
    /// </summary>
    private void startClient()
    {
        try
        {
            callbackHandler = new EurekaCallbackHandler();
            EurekaCallbackHandler.StatusChanged -= new Action<EurekaServiceStatus>(UpdateStatus);
            EurekaCallbackHandler.StatusChanged += new Action<EurekaServiceStatus>(UpdateStatus);
            InstanceContext instanceContext = new InstanceContext(callbackHandler);
            wcfClient = new EurekaWcfServiceClient(instanceContext);
            if (wcfClient != null)
            {
                if (wcfClient.State == CommunicationState.Opened || wcfClient.State == CommunicationState.Created)
                {
                    wcfClient.SubscribeClient();
                    updateClients();
                    LogLicenseEvent("Callback subscribed");
                }
            }
            RefreshUITexts();

        }
        catch (FaultException faultEx)
        {
            LogLicenseEvent("FAULT - Callback", EventLogEntryType.Error);
            Logger.Log("ERROR", "Server", faultEx.Message);
        }
        catch (EndpointNotFoundException endPointEx)
        {
            LogLicenseEvent("FAULT - Callback", EventLogEntryType.Error);
            Logger.Log("ERROR", "Server", endPointEx.Message);
        }
        catch (Exception ex)
        {
            LogLicenseEvent("FAULT - Callback", EventLogEntryType.Error);
            Logger.Log("ERROR", "Server", ex.Message);
        }
    }

    /// <summary>
    /// Only observes the session-ending query; the message still goes to base.WndProc, so the
    /// default answer is kept.
    /// </summary>
    protected override void WndProc(ref Message msg)
    {
        if (msg.Msg == queryEndSessionMessage)
        {
            LogLicenseEvent("Warning - System shutdown/reboot...", EventLogEntryType.Information);
            shutdownRequested = true;
        }

        base.WndProc(ref msg);
    }

    /// <summary>
    /// Unsubscribes and closes the proxy only when the service is still running and the channel is
    /// open; otherwise the proxy is left as it is. The tray icon is disposed so it disappears with
    /// the form.
    /// </summary>
    private void MainForm_FormClosing(object s, FormClosingEventArgs e)
    {
        if (shutdownRequested)
        {
            shutdownRequested = false;
        }

        serviceController.Refresh();
        if (serviceController.Status == ServiceControllerStatus.Running)
        {
            if (wcfClient != null)
            {
                try
                {
                    if (wcfClient.State == CommunicationState.Opened && wcfClient.State != CommunicationState.Faulted)
                    {
                        wcfClient.UnsubscribeClient();
                        wcfClient.Close();
                        wcfClient = null;
                    }
                }
                catch (Exception ex)
                {
                    LogLicenseEvent("FAULT - Could not close cliente callback properly.", EventLogEntryType.Error);
                    Logger.Log("ERROR", "Server", ex.Message);
                }
            }
        }
        notifyIcon1.Dispose();
    }

    /// <summary>
    /// With SynchronizingObject set to this form the event normally arrives on the UI thread; the
    /// InvokeRequired branch re-posts it otherwise. Each entry becomes one row of the form 'Data:
    /// &lt;time&gt;,\tLog: &lt;message&gt;', coloured and iconed by entry type, with unlisted types
    /// shown like Information.
    /// </summary>
    private void eventLog1_EntryWritten(object sender, EntryWrittenEventArgs e)
    {
        if (InvokeRequired)
        {
            Invoke(new EntryWrittenEventHandler(eventLog1_EntryWritten), sender, e);
            return;
        }

        ListViewItem newItem;

        string data = "Data: " + e.Entry.TimeWritten.ToString() + ",\tLog: " + e.Entry.Message;

        newItem = new ListViewItem(data);
        switch (e.Entry.EntryType)
        {
            case EventLogEntryType.Error:
                newItem.ForeColor = Color.Red;
                newItem.ImageIndex = 4;
                break;

            case EventLogEntryType.Information:
                newItem.ForeColor = Color.Black;
                newItem.ImageIndex = 6;
                break;

            case EventLogEntryType.Warning:
                newItem.ForeColor = Color.Yellow;
                newItem.ImageIndex = 5;
                break;

            default:
                newItem.ForeColor = Color.Black;
                newItem.ImageIndex = 6;
                break;
        }

        listView1.Items.Add(newItem);

        // Scrolls to the newest row only while no row is selected, so a selected row keeps its
        // place.
        if (listView1.SelectedItems.Count==0)
        {
            var index = listView1.Items.Count - 1;
            listView1.Items[index].EnsureVisible();
            listView1.Update();
        }

    }

    /// <summary>
    /// Receives status from the WCF callback thread (re-posted with BeginInvoke) and from
    /// updateClients. A status whose UpdateTime is older than lastStatus is discarded; an equal
    /// time is applied. treeView1 shows clients, treeView2 shows licenses, or modules in version 1,
    /// plus an optional floating group. Errors are shown in a message box instead of propagating.
    /// </summary>
    private void UpdateStatus(EurekaServiceStatus status)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action<EurekaServiceStatus>(UpdateStatus), status);
            return;
        }

        if (lastStatus != null)
        {
            DateTime dt = status.UpdateTime;
            if (dt.CompareTo(lastStatus.UpdateTime) < 0)
                return;
        }

        lastStatus = status;

        try
        {
            foreach (EurekaClientWcf client in status.Clients)
            {
                TreeNode clientTreeNode;

                // Client nodes are keyed by client name, so each name appears once and the node
                // survives between updates.
                if (treeView1.Nodes[0].Nodes.ContainsKey(client.Name))
                {
                    clientTreeNode = treeView1.Nodes[0].Nodes[client.Name];
                }
                else
                {
                    clientTreeNode = new TreeNode(client.Name, 1, 1);
                    clientTreeNode.Name = client.Name;
                    treeView1.Nodes[0].Nodes.Add(clientTreeNode);
                }

                // Children are built only while a client node is empty; later updates only add
                // floating modules under its first child.
                if (clientTreeNode.Nodes.Count == 0)
                {
                    // Version 1 hangs modules directly under the client; version 2 and above put
                    // the client's license node between client and modules, and a client without a
                    // license gets no children.
                    if (status.Version == 1)
                    {
                        foreach (EurekaModuleWcf module in client.Modules)
                        {
                            TreeNode moduleTreeNode;
                            moduleTreeNode = new TreeNode(module.Name, 2, 2);
                            moduleTreeNode.Name = module.Name;
                            clientTreeNode.Nodes.Add(moduleTreeNode);
                        }
                    }
                    else
                        if (status.Version >= 2 && client.License != null)
                        {
                            TreeNode licTreeNode = new TreeNode(client.License.Name, 2, 2);
                            licTreeNode.Name = client.License.Name;
                            foreach (EurekaModuleWcf emw in client.License.Modules)
                            {
                                TreeNode moduleTreeNode;
                                moduleTreeNode = new TreeNode(emw.Name, 2, 2);
                                moduleTreeNode.Name = emw.Name;
                                licTreeNode.Nodes.Add(moduleTreeNode);
                            }
                            clientTreeNode.Nodes.Add(licTreeNode);
                        }
                }
                else
                {
                    if (treeView1.Nodes[0].Nodes[client.Name] != null)
                    {
                        // Treats the first child as the license node built above; floating module
                        // names are added once and are not removed here.
                        TreeNode licenseNode = treeView1.Nodes[0].Nodes[client.Name].Nodes[0];
                        foreach (EurekaFloatingModuleWcf efw in client.FloatingModules)
                        {
                            if (!licenseNode.Nodes.ContainsKey(efw.Name))
                            {
                                TreeNode nodeName = new TreeNode(efw.Name, 11, 11);
                                nodeName.Name = efw.Name;
                                licenseNode.Nodes.Add(nodeName);
                            }
                        }
                    }
                }

                // Only clients with children get the 'Release modules' menu, which reaches
                // releaseModules through selectedClientNode.
                if (clientTreeNode.Nodes.Count > 0)
                {
                    ContextMenu contextMenu = new ContextMenu();
                    contextMenu.MenuItems.Add(LocalizedText.GetLocalizedString("Release modules"), devToolStripButton_Click);
                    clientTreeNode.ContextMenu = contextMenu;
                }

            }
            // Walks backwards so RemoveAt does not shift nodes still to be visited. A node stays
            // only when a client of that name is present and not Hidden; e.g. tree A, B with
            // status A and hidden C leaves only A, C having been added above and removed here.
            for (int i = treeView1.Nodes[0].Nodes.Count - 1; i >= 0; i--)
            {
                bool dim = true;
                foreach (EurekaClientWcf client in status.Clients)
                {
                    if (client.Name == treeView1.Nodes[0].Nodes[i].Name)
                        dim = false;
                    if (client.Hidden && client.Name == treeView1.Nodes[0].Nodes[i].Name)
                        dim = true;
                }
                if (dim)
                    treeView1.Nodes[0].Nodes.RemoveAt(i);
            }

            if (status.Version == 1)
            {
                foreach (EurekaModuleWcf module in status.Modules)
                {
                    // Node text shows usage as '[Count/Max] Name', e.g. Count 2 and Max 3 give
                    // '[2/3] Name'; the node itself is keyed by the bare module name.
                    string strDev = "[" + module.Count.ToString() + "/" + module.Max.ToString() + "] " + module.Name;

                    TreeNode nodeDev;
                    if (treeView2.Nodes[0].Nodes.ContainsKey(module.Name))
                    {
                        nodeDev = treeView2.Nodes[0].Nodes[module.Name];
                        nodeDev.Text = strDev;
                    }
                    else
                    {
                        nodeDev = new TreeNode(strDev, 2, 2);
                        nodeDev.Name = module.Name;
                        treeView2.Nodes[0].Nodes.Add(nodeDev);
                    }

                    // Children are rebuilt on each update: one row per allowed slot (Max), all
                    // with the same text derived from the module's Expiration.
                    nodeDev.Nodes.Clear();

                    for (int i = 0; i < module.Max; i++)
                    {
                        String strnodeUse = String.Empty;
                        // A specific expiration value compared here marks the slot as not in use;
                        // any other expiration is shown as a 'Last Seen' time.
                        if (module.Expiration.ToString("yyyyMMdd").Contains("99991231"))
                            strnodeUse = LocalizedText.GetLocalizedString("Not in use");
                        else
                        {
                            strnodeUse = LocalizedText.GetLocalizedString("Last Seen");
                            strnodeUse = strnodeUse + " | " + module.Expiration.ToString("MMMM dd, yyyy HH:mm:ss");
                        }
                        TreeNode nUse = new TreeNode(strnodeUse, 2, 2);
                        nUse.Name = module.Name + i;
                        nodeDev.Nodes.Add(nUse);
                    }
                }
            }
            else
            if (status.Version >= 2)
            {
                // Version 2 keys license nodes by their position in ModuleLicenses ('0', '1',
                // ...), not by name, so a node's Index matches the status array;
                // changeLicenseName, showLicenseDetails and the password menus rely on this.
                int licenseIndex = 0;
                foreach (EurekaModuleLicenseWcf license in status.ModuleLicenses)
                {
                    TreeNodeCollection licenseNodes = treeView2.Nodes[0].Nodes;

                    string name = license.Name;
                    int image;

                    // The icon pair depends on whether requestPassword returns the marker string
                    // tested here; within each pair, Available picks 10 or 8 over 9 or 7.
                    if (EurekaLicenseUtility.requestPassword(license.Guid) == "v_e_VENCIDO")
                    {
                        image = license.Available ? 10 : 9;
                    }
                    else
                    {
                        image = license.Available ? 8 : 7;
                    }

                    if (licenseNodes.ContainsKey(licenseIndex.ToString()))
                    {
                        TreeNode nodeToEdit = licenseNodes[licenseIndex.ToString()];
                        nodeToEdit.Text = name;
                        nodeToEdit.ImageIndex = image;
                        nodeToEdit.SelectedImageIndex = image;

                        // Module children are updated or added only when the license node already
                        // has children; names no longer reported are not removed.
                        if (nodeToEdit.Nodes.Count > 0)
                        {
                            foreach (EurekaModuleWcf module in license.Modules)
                            {
                                String nodeText = module.Name;
                                // Module icon is 2 only when the license is available and the
                                // module Count is above zero, otherwise 7, the index also used for
                                // unavailable licenses.
                                int moduleImage = license.Available ? (module.Count > 0 ? 2 : 7) : 7;

                                TreeNode moduleNode;
                                if (nodeToEdit.Nodes.ContainsKey(module.Name))
                                {
                                    moduleNode = nodeToEdit.Nodes[module.Name];
                                }
                                else
                                    moduleNode = new TreeNode(nodeText, moduleImage, moduleImage);

                                moduleNode.Name = module.Name;
                                moduleNode.Text = nodeText;
                                moduleNode.ImageIndex = moduleImage;
                                moduleNode.SelectedImageIndex = moduleImage;

                                if (!nodeToEdit.Nodes.ContainsKey(module.Name))
                                    nodeToEdit.Nodes.Add(moduleNode);

                            }
                        }
                    }
                    else
                    {
                        TreeNode nodeToCreate = new TreeNode(name, image, image);

                        nodeToCreate.Name = licenseIndex.ToString();
                        nodeToCreate.Text = name;
                        nodeToCreate.ImageIndex = image;
                        nodeToCreate.SelectedImageIndex = image;

                        licenseNodes.Add(nodeToCreate);
                        nodeToCreate.Nodes.Clear();
                        foreach (EurekaModuleWcf module in license.Modules)
                        {
                            String nodeText = module.Name;
                            int moduleImage = license.Available ? (module.Count > 0 ? 2 : 7) : 7;
                            TreeNode treeNodeToCreate = new TreeNode(nodeText, moduleImage, moduleImage);
                            treeNodeToCreate.Name = module.Name;
                            nodeToCreate.Nodes.Add(treeNodeToCreate);
                        }
                    }

                    licenseIndex++;
                }

                int floatingIndex = 0;
                // The floating group is the second root node: removed when no floating modules
                // remain and added on the first non-empty list. Its children are keyed by position
                // like licenses, and surplus children are not pruned while the group exists.
                if (status.FloatingModules.Length == 0 && treeView2.Nodes.Count == 2)
                { treeView2.Nodes[1].Remove(); }
                else if (status.FloatingModules.Length > 0 && treeView2.Nodes.Count == 1)
                { treeView2.Nodes.Add(new TreeNode("Floating", 3, 3)); }
                foreach (EurekaFloatingModuleWcf floatingModule in status.FloatingModules)
                {
                    TreeNodeCollection floatingNodes = treeView2.Nodes[1].Nodes;

                    string name = floatingModule.Name;
                    int image = floatingModule.Available ? 12 : 13;

                    if (floatingNodes.ContainsKey(floatingIndex.ToString()))
                    {
                        TreeNode nodeToEdit = floatingNodes[floatingIndex.ToString()];
                        nodeToEdit.Text = name;
                        nodeToEdit.ImageIndex = image;
                        nodeToEdit.SelectedImageIndex = image;
                    }
                    else
                    {
                        TreeNode nodeToCreate = new TreeNode(name, image, image);

                        nodeToCreate.Name = floatingIndex.ToString();
                        nodeToCreate.Text = name;
                        nodeToCreate.ImageIndex = image;
                        nodeToCreate.SelectedImageIndex = image;

                        floatingNodes.Add(nodeToCreate);
                    }

                    floatingIndex++;
                }
            }

            // Roots are expanded after each update; the BeforeCollapse handlers stop users from
            // collapsing them.
            for (int i = 0; i < treeView2.Nodes.Count; i++)
            {
                treeView2.Nodes[i].Expand();
            }
            for (int i = 0; i < treeView1.Nodes.Count; i++)
            {
                treeView1.Nodes[i].Expand();
            }

            treeView2.Update();
        }
        catch (Exception er)
        {
            MessageBox.Show(er.Message+"\r\n"+(er.InnerException != null ? er.InnerException.Message : string.Empty));
        }
    }

    /// <summary>
    /// A missing or not-Opened proxy is replaced through startClient, which fetches status itself
    /// after subscribing; only an open proxy is asked for GetStatus directly.
    /// </summary>
    private void updateClients()
    {
        if (wcfClient == null)
        {
            startClient();
            return;
        }

        if (wcfClient.State != CommunicationState.Opened)
        {
            startClient();
            return;
        }

        if (wcfClient != null)
        {
            if (wcfClient.State == CommunicationState.Opened)
            {
                UpdateStatus(wcfClient.GetStatus());
            }
        }
    }

    /// <summary>
    /// Acts on the right-clicked client tree node. Level 1, a client, releases all modules for that
    /// client name after confirmation, provided it has children; level 2 releases by parent text
    /// and node text. Calls are skipped silently when the proxy is not open, and the tree is
    /// refreshed either way; deeper nodes do nothing.
    /// </summary>
    private void releaseModules(TreeNode paramNode)
    {
        if (paramNode != null)
        {

            switch (paramNode.Level)
            {
                case 1: // CLIENT
                    if ((paramNode.Nodes.Count > 0) && DialogResult.OK == MessageBox.Show(LocalizedText.GetLocalizedString("Release all client's modules?"), string.Empty, MessageBoxButtons.OKCancel, MessageBoxIcon.Question))
                    {

                        try
                        {
                            if (wcfClient != null)
                            {
                                if (wcfClient.State == CommunicationState.Opened)
                                    wcfClient.ForceReleaseAllModules(paramNode.Text);
                            }
                            updateClients();
                        }
                        catch (Exception ex)
                        {
                            LogLicenseEvent("Fault - Force Release Client", EventLogEntryType.Error);
                            Logger.Log("ERROR", "Server", ex.Message);
                        }
                    }
                    break;
                case 2: // DEVICE
                    if (DialogResult.OK == MessageBox.Show(LocalizedText.GetLocalizedString("Release device?"), string.Empty, MessageBoxButtons.OKCancel, MessageBoxIcon.Question))
                    {
                        try
                        {
                            if (wcfClient != null)
                            {
                                if (wcfClient.State == CommunicationState.Opened)
                                    wcfClient.ForceReleaseModule(paramNode.Parent.Text, paramNode.Text);
                            }
                            updateClients();
                        }
                        catch (Exception ex)
                        {
                            LogLicenseEvent("FAULT - Trying to close connection.", EventLogEntryType.Error);
                            Logger.Log("ERROR", "Server", ex.Message);
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Renames a level-1 license node. Licenses without module children are ignored, and a node
    /// showing image 7, set by UpdateStatus for an unavailable license, is refused. The server
    /// receives the node's Index, which matches the license's position in the status.
    /// </summary>
    private void changeLicenseName(TreeNode paramNode)
    {
        if (paramNode != null)
        {
            if (paramNode.Level != 1)
                return;

            if (paramNode.Nodes.Count > 0)
            {
                if (paramNode.SelectedImageIndex == 7)
                {
                    MessageBox.Show(LocalizedText.GetLocalizedString("This license is unavailable for changes"), string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                LicenseKeyEntryForm newNameForm = new LicenseKeyEntryForm(paramNode.Text);
                if (newNameForm.ShowDialog() == DialogResult.OK)
                {
                    String name = newNameForm.GetEnteredText();

                    if (wcfClient != null)
                    {
                        if (wcfClient.State == CommunicationState.Opened)
                            wcfClient.ChangeLicenseName(paramNode.Index, name);
                    }

                    updateClients();
                }
            }
        }
    }

    private void devToolStripButton_Click(object s, EventArgs e)
    {
        releaseModules(selectedClientNode);
    }

    /// <summary>
    /// Only a right click records the node, matching the context menu that reads it.
    /// </summary>
    private void treeView1_MouseClick(object s, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
            selectedClientNode = treeView1.GetNodeAt(e.Location);
    }

    private void devPropToolStripButton_Click(object s, EventArgs e)
    {
        changeLicenseName(selectedLicenseNode);
    }

    /// <summary>
    /// Any mouse button records the node under the cursor, or null over empty space.
    /// </summary>
    private void treeView2_MouseClick(object s, MouseEventArgs e)
    {
        selectedLicenseNode = treeView2.GetNodeAt(e.Location);
    }

    private void treeView2_BeforeCollapse(object s, TreeViewCancelEventArgs e)
    {
        if (e.Node.Level == 0)
            e.Cancel = true;
    }

    /// <summary>
    /// Looks up the license by node Index in lastStatus, the order UpdateStatus keeps, and shows
    /// its stored password, or an empty string when none is saved.
    /// </summary>
    private void showLicenseDetails(object s, EventArgs e)
    {
        if (selectedLicenseNode != null && selectedLicenseNode.Level == 1)
        {
            if (lastStatus != null && lastStatus.ModuleLicenses.Length > selectedLicenseNode.Index)
            {
                EurekaModuleLicenseWcf returnLic = lastStatus.ModuleLicenses[selectedLicenseNode.Index];
                
                LicenseInfo licenseInfo = new LicenseInfo();
                licenseInfo.LicenseName = returnLic.Name;
                licenseInfo.Expiration = returnLic.Expiration;
                licenseInfo.Maintenance = returnLic.Maintenance;
                licenseInfo.ProjectId = returnLic.ProjectId;
                licenseInfo.Password = getPassword(selectedLicenseNode.Index);

                LicenseInfoForm licenseInfoForm = new LicenseInfoForm();
                licenseInfoForm.SetLicenseInfo(licenseInfo);
                licenseInfoForm.ShowDialog();
            }
        }
    }

    /// <summary>
    /// Asks for a password first, then stores it under the selected license's Guid. The map file
    /// holds one 'guid=password' line per license: a matching line is overwritten, otherwise a line
    /// is appended; e.g. lines a=1, b=2 with Guid b and input 3 become a=1, b=3. An empty entry is
    /// ignored, and RefreshUITexts then swaps the menu to Change password and Request HTML page.
    /// </summary>
    private void insertPasswdToolStripButton_Click(object s, EventArgs e)
    {
        PasswordEntryForm prf = new PasswordEntryForm(string.Empty);

        if (prf.ShowDialog() == DialogResult.OK)
        {
            if (selectedLicenseNode != null && selectedLicenseNode.Level == 1)
            {
                if (lastStatus != null && prf.GetEnteredText() != string.Empty && lastStatus.ModuleLicenses.Length > selectedLicenseNode.Index)
                {
                    EurekaModuleLicenseWcf returnLic = lastStatus.ModuleLicenses[selectedLicenseNode.Index];

                    if (!File.Exists(passwordMapPath))
                    {
                        if (!Directory.Exists(dataFolderPath))
                            Directory.CreateDirectory(dataFolderPath);

                        FileStream fs = File.Open(passwordMapPath, FileMode.Create);
                        fs.Close();
                    }

                    string[] linhas = File.ReadAllLines(passwordMapPath);

                    if (linhas.Length == 0)
                    {
                        linhas = new string[1];
                        linhas[0] = (returnLic.Guid) + '=' + prf.GetEnteredText();
                    }
                    else
                    {
                        int i;
                        for (i = 0; i < linhas.Length; i++)
                        {
                            string[] split = linhas[i].Split('=');
                            if (split[0] == returnLic.Guid)
                            {
                                linhas[i] = split[0] + '=' + prf.GetEnteredText();
                                break;
                            }
                        }
                        // The loop ends with i equal to the length only when no line matched,
                        // which is the append case.
                        if (i >= linhas.Length)
                        {
                            Array.Resize(ref linhas, linhas.Length + 1);
                            linhas[linhas.Length - 1] = (returnLic.Guid) + '=' + prf.GetEnteredText();
                        }
                    }

                    File.WriteAllLines(passwordMapPath, linhas);

                    MessageBox.Show(LocalizedText.GetLocalizedString("Password inserted! The Service needs to be restarted, do it now?"));
                    RefreshUITexts();
                }
            }
        }
    }

    /// <summary>
    /// Keeps the Guid but empties its value ('guid=') so passwordExists and getPassword treat it as
    /// unset and the menu offers Insert password again. The item is only offered after
    /// passwordExists was true, so the file is present.
    /// </summary>
    private void requestHtmlPage_Click(object s, EventArgs e)
    {
        EurekaModuleLicenseWcf returnLic = lastStatus.ModuleLicenses[selectedLicenseNode.Index];

        string[] linhas = File.ReadAllLines(passwordMapPath);

        if (linhas.Length > 0)
        {
            int i;
            for (i = 0; i < linhas.Length; i++)
            {
                string[] split = linhas[i].Split('=');
                if (split[0] == returnLic.Guid)
                {
                    linhas[i] = split[0] + '=';
                    break;
                }
            }

            File.WriteAllLines(passwordMapPath, linhas);

            MessageBox.Show(LocalizedText.GetLocalizedString("Request type changed to HTTP! The Service needs to be restarted, do it now?"));
            RefreshUITexts();
        }
    }
    /// <summary>
    /// True when a line's text before the first '=' equals the license Guid and the segment after
    /// it is non-empty; index is a position in lastStatus.ModuleLicenses.
    /// </summary>
    private bool passwordExists(int index)
    {
        if (File.Exists(passwordMapPath))
        {
            EurekaModuleLicenseWcf returnLic = lastStatus.ModuleLicenses[index];

            string[] linhas = File.ReadAllLines(passwordMapPath);
            if (linhas.Length > 0)
            {
                for (int i = 0; i < linhas.Length; i++)
                {
                    string[] split = linhas[i].Split('=');
                    if (split[0] == returnLic.Guid && split[1] != string.Empty)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Same lookup as passwordExists, but returns the segment after the first '=', or an empty
    /// string when the file, the line or the value is missing.
    /// </summary>
    private string getPassword(int index)
    {
        if (File.Exists(passwordMapPath))
        {
            EurekaModuleLicenseWcf returnLic = lastStatus.ModuleLicenses[index];

            string[] linhas = File.ReadAllLines(passwordMapPath);
            if (linhas.Length > 0)
            {
                for (int i = 0; i < linhas.Length; i++)
                {
                    string[] split = linhas[i].Split('=');
                    if (split[0] == returnLic.Guid && split[1] != string.Empty)
                    {
                        return split[1];
                    }
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Start: locks the toolbar and shows a wait cursor until worker_RunWorkerCompleted restores
    /// them; the tray menu reuses this handler.
    /// </summary>
    private void toolStripButton1_Click(object s, EventArgs e)
    {
        Logger.Log("INFO", "Server", "Changing UI status to stopping (button click)");
        Cursor = Cursors.WaitCursor;
        toolStrip1.Enabled = false;
        startWorker.RunWorkerAsync();
    }

    /// <summary>
    /// Stop, run through stopWorker on a background thread.
    /// </summary>
    private void toolStripButton2_Click(object s, EventArgs e)
    {
        Logger.Log("INFO", "Server", "Changing UI status to restarting (button click)");
        Cursor = Cursors.WaitCursor;
        toolStrip1.Enabled = false;
        stopWorker.RunWorkerAsync();
    }

    /// <summary>
    /// Restart: the stop work, then the start worker from restartWorker_RunWorkerCompleted.
    /// </summary>
    private void toolStripButton4_Click(object s, EventArgs e)
    {
        Logger.Log("INFO", "Server", "Changing UI status to refreshing(button click)");
        Cursor = Cursors.WaitCursor;
        toolStrip1.Enabled = false;
        restartWorker.RunWorkerAsync();
    }
    /// <summary>
    /// Settings dialog, also used by the tray menu; the window is shown and restored before the
    /// modal dialog opens.
    /// </summary>
    private void toolStripButton3_Click(object s, EventArgs e)
    {
        Logger.Log("INFO", "Server", "Opening Server Settings change Window");
        Show();
        WindowState = FormWindowState.Normal;
        ServerSettingsForm sw = new ServerSettingsForm();
        if (DialogResult.OK == sw.ShowDialog())
        {
            RefreshUITexts();
        }
    }

    /// <summary>
    /// About box with the assembly version and x64 or x86 taken from Environment.Is64BitProcess.
    /// </summary>
    private void toolStripButton5_Click(object s, EventArgs e)
    {
        string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        String strMsg = "Eureka License Server V." + version + "\r\nVital Echo Technologia Ltda. - 2020\r\n";
        if (Environment.Is64BitProcess)
            strMsg += "(x64)";
        else
            strMsg += "(x86)";
        strMsg += "\r\nwww.vendor.example";
        strMsg += "\r\nsupport@vendor.example";
        MessageBox.Show(strMsg);
    }

    private void treeView1_BeforeCollapse(object s, TreeViewCancelEventArgs e)
    {
        if (e.Node.Level == 0)
            e.Cancel = true;
    }
    /// <summary>
    /// Runs every 5 s on a thread-pool thread and sends KeepAlive only while the service is Running
    /// and the proxy open. Any exception from Refresh or KeepAlive is taken as the service going
    /// away: wait up to 10 s for Stopped, set serviceRunning false regardless, then switch the UI
    /// through disableEureka's Invoke.
    /// </summary>
    private void keepAliveCallback(object s)
    {
        try
        {
            serviceController.Refresh();
            if (serviceController.Status == ServiceControllerStatus.Running)
            {
                if (wcfClient != null && wcfClient.State == CommunicationState.Opened)
                    wcfClient.KeepAlive();
            }
        }
        catch (Exception)
        {
            try
            {
                serviceController.Refresh();
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
            }
            catch (Exception)
            {}
            finally
            {
                serviceRunning = false;
            }
            disableEureka();
        }
    }

    /// <summary>
    /// Maps the saved language name to pt-BR, es-ES or en-US, the fallback for any other value, and
    /// passes it to LocalizedText; must run before any localized string is read.
    /// </summary>
    private void SetUILanguage()
    {
        string language = ServerSettings.Default.Language;

        if(language == "Português")
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-BR");
        else if (language == "Español")
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-ES");
        else
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");

        LocalizedText.SetUiCulture(Thread.CurrentThread.CurrentUICulture);
    }

    /// <summary>
    /// Reapplies localized texts and rebuilds each context menu in both trees. License menus depend
    /// on passwordExists for each node's Index, so this runs again after a password is saved or
    /// cleared. Tray items are addressed by the fixed indices set up in the constructor.
    /// </summary>
    private void RefreshUITexts()
    {
        toolStripButton1.Text = LocalizedText.GetLocalizedString("Start Service");
        toolStripButton2.Text = LocalizedText.GetLocalizedString("Stop Service");
        toolStripButton4.Text = LocalizedText.GetLocalizedString("Restart");
        toolStripButton3.Text = LocalizedText.GetLocalizedString("Server") + " Settings";

        // Root nodes are found by the names assigned in InitializeComponent.
        treeView1.Nodes["rootNode"].Text = LocalizedText.GetLocalizedString("Clients:");

        foreach (TreeNode node in treeView1.Nodes[0].Nodes)
        {
            ContextMenu contextMenu = new ContextMenu();
            contextMenu.MenuItems.Add(LocalizedText.GetLocalizedString("Release modules"), devToolStripButton_Click);
            node.ContextMenu = contextMenu;
        }

        treeView2.Nodes["rootNode2"].Text = LocalizedText.GetLocalizedString("Licenses:");

        foreach (TreeNode node in treeView2.Nodes[0].Nodes)
        {
            ContextMenu contextMenuLicense = new ContextMenu();
            contextMenuLicense.MenuItems.Add(LocalizedText.GetLocalizedString("Change client name"), devPropToolStripButton_Click);
            contextMenuLicense.MenuItems.Add("-");
            if(!passwordExists(node.Index))
                contextMenuLicense.MenuItems.Add(LocalizedText.GetLocalizedString("Insert password"), insertPasswdToolStripButton_Click);
            else
            {
                contextMenuLicense.MenuItems.Add(LocalizedText.GetLocalizedString("Change password"), insertPasswdToolStripButton_Click);
                contextMenuLicense.MenuItems.Add(LocalizedText.GetLocalizedString("Request HTML page"), requestHtmlPage_Click);
            }
            contextMenuLicense.MenuItems.Add("-");
            contextMenuLicense.MenuItems.Add(LocalizedText.GetLocalizedString("License informations"), showLicenseDetails);
            node.ContextMenu = contextMenuLicense;
        }

        notifyIcon1.ContextMenu.MenuItems[0].Text = LocalizedText.GetLocalizedString("Start Service");
        notifyIcon1.ContextMenu.MenuItems[1].Text = LocalizedText.GetLocalizedString("Stop Service");
        notifyIcon1.ContextMenu.MenuItems[2].Text = LocalizedText.GetLocalizedString("Restart");
        notifyIcon1.ContextMenu.MenuItems[3].Text = LocalizedText.GetLocalizedString("Server") + " Settings";
        notifyIcon1.ContextMenu.MenuItems[4].Text = "-";
        notifyIcon1.ContextMenu.MenuItems[5].Text = LocalizedText.GetLocalizedString("Exit");
    }

    /// <summary>
    /// Shared by both trees: F5 refreshes status, F2 renames the license selected in treeView2.
    /// </summary>
    private void treeView_KeyDown(object s, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F5)
            updateClients();
        else
            if (e.KeyCode == Keys.F2)
                changeLicenseName(selectedLicenseNode);
    }

    /// <summary>
    /// Disposing the designer container also disposes notifyIcon1 and imageList1, which were
    /// created with it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the controls, loads root nodes and images from resources and wires the events.
    /// eventLog1 is bound to the log and source created in the constructor and marshals
    /// EntryWritten to this form; restartWorker reuses stopWorker_DoWork with its own completion
    /// handler.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        ImageList imageList1;
        ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
        notifyIcon1 = new NotifyIcon(components);
        eventLog1 = new EventLog();
        treeView1 = new TreeView();
        toolStrip1 = new ToolStrip();
        toolStripButton1 = new ToolStripButton();
        toolStripButton2 = new ToolStripButton();
        toolStripButton4 = new ToolStripButton();
        toolStripButton3 = new ToolStripButton();
        toolStripButton5 = new ToolStripButton();
        treeView2 = new TreeView();
        listView1 = new ListView();
        columnHeader1 = new ColumnHeader();
        startWorker = new BackgroundWorker();
        stopWorker = new BackgroundWorker();
        restartWorker = new BackgroundWorker();
        imageList1 = new ImageList(components);
        ((ISupportInitialize)eventLog1).BeginInit();
        toolStrip1.SuspendLayout();
        SuspendLayout();
        // 
        // imageList1
        // 
        imageList1.ImageStream = (ImageListStreamer)resources.GetObject("imageList1.ImageStream");
        imageList1.TransparentColor = Color.Transparent;
        imageList1.Images.SetKeyName(0, "image00");
        imageList1.Images.SetKeyName(1, "image01");
        imageList1.Images.SetKeyName(2, "image02");
        imageList1.Images.SetKeyName(3, "image03");
        imageList1.Images.SetKeyName(4, "image04");
        imageList1.Images.SetKeyName(5, "image05");
        imageList1.Images.SetKeyName(6, "image06");
        imageList1.Images.SetKeyName(7, "image07");
        imageList1.Images.SetKeyName(8, "image08");
        imageList1.Images.SetKeyName(9, "image09");
        imageList1.Images.SetKeyName(10, "image10");
        imageList1.Images.SetKeyName(11, "image11");
        imageList1.Images.SetKeyName(12, "image12");
        imageList1.Images.SetKeyName(13, "image13");
        // 
        // notifyIcon1
        // 
        resources.ApplyResources(notifyIcon1, "notifyIcon1");
        notifyIcon1.MouseDoubleClick += new MouseEventHandler(notifyIcon1_MouseDoubleClick);
        // 
        // eventLog1
        // 
        eventLog1.EnableRaisingEvents = true;
        eventLog1.Log = "Eureka License Event Log";
        eventLog1.Source = "Eureka License Server";
        eventLog1.SynchronizingObject = this;
        eventLog1.EntryWritten += new EntryWrittenEventHandler(eventLog1_EntryWritten);
        // 
        // treeView1
        // 
        resources.ApplyResources(treeView1, "treeView1");
        treeView1.ImageList = imageList1;
        treeView1.ItemHeight = 20;
        treeView1.Name = "treeView1";
        treeView1.Nodes.AddRange(new TreeNode[] {
            (TreeNode)resources.GetObject("treeView1.Nodes")});
        treeView1.Nodes[0].Name = "rootNode"; // Mono's TreeNode deserialization drops the Name
        treeView1.ShowRootLines = false;
        treeView1.BeforeCollapse += new TreeViewCancelEventHandler(treeView1_BeforeCollapse);
        treeView1.KeyDown += new KeyEventHandler(treeView_KeyDown);
        treeView1.MouseClick += new MouseEventHandler(treeView1_MouseClick);
        // 
        // toolStrip1
        // 
        resources.ApplyResources(toolStrip1, "toolStrip1");
        toolStrip1.ImageScalingSize = new Size(48, 48);
        toolStrip1.Items.AddRange(new ToolStripItem[] {
            toolStripButton1,
            toolStripButton2,
            toolStripButton4,
            toolStripButton3,
            toolStripButton5});
        toolStrip1.Name = "toolStrip1";
        // 
        // toolStripButton1
        // 
        resources.ApplyResources(toolStripButton1, "toolStripButton1");
        toolStripButton1.DisplayStyle = ToolStripItemDisplayStyle.Image;
        toolStripButton1.Name = "toolStripButton1";
        toolStripButton1.Tag = string.Empty;
        toolStripButton1.Click += new EventHandler(toolStripButton1_Click);
        // 
        // toolStripButton2
        // 
        resources.ApplyResources(toolStripButton2, "toolStripButton2");
        toolStripButton2.DisplayStyle = ToolStripItemDisplayStyle.Image;
        toolStripButton2.Name = "toolStripButton2";
        toolStripButton2.Tag = string.Empty;
        toolStripButton2.Click += new EventHandler(toolStripButton2_Click);
        // 
        // toolStripButton4
        // 
        resources.ApplyResources(toolStripButton4, "toolStripButton4");
        toolStripButton4.DisplayStyle = ToolStripItemDisplayStyle.Image;
        toolStripButton4.Name = "toolStripButton4";
        toolStripButton4.Tag = string.Empty;
        toolStripButton4.Click += new EventHandler(toolStripButton4_Click);
        // 
        // toolStripButton3
        // 
        resources.ApplyResources(toolStripButton3, "toolStripButton3");
        toolStripButton3.DisplayStyle = ToolStripItemDisplayStyle.Image;
        toolStripButton3.Name = "toolStripButton3";
        toolStripButton3.Tag = string.Empty;
        toolStripButton3.Click += new EventHandler(toolStripButton3_Click);
        // 
        // toolStripButton5
        // 
        resources.ApplyResources(toolStripButton5, "toolStripButton5");
        toolStripButton5.DisplayStyle = ToolStripItemDisplayStyle.Image;
        toolStripButton5.Name = "toolStripButton5";
        toolStripButton5.Click += new EventHandler(toolStripButton5_Click);
        // 
        // treeView2
        // 
        resources.ApplyResources(treeView2, "treeView2");
        treeView2.ImageList = imageList1;
        treeView2.ItemHeight = 20;
        treeView2.Name = "treeView2";
        treeView2.Nodes.AddRange(new TreeNode[] {
            (TreeNode)resources.GetObject("treeView2.Nodes")});
        treeView2.Nodes[0].Name = "rootNode2"; // Mono's TreeNode deserialization drops the Name
        treeView2.ShowRootLines = false;
        treeView2.BeforeCollapse += new TreeViewCancelEventHandler(treeView2_BeforeCollapse);
        treeView2.KeyDown += new KeyEventHandler(treeView_KeyDown);
        treeView2.MouseClick += new MouseEventHandler(treeView2_MouseClick);
        // 
        // listView1
        // 
        resources.ApplyResources(listView1, "listView1");
        listView1.Columns.AddRange(new ColumnHeader[] {
            columnHeader1});
        listView1.FullRowSelect = true;
        listView1.GridLines = true;
        listView1.MultiSelect = false;
        listView1.Name = "listView1";
        listView1.SmallImageList = imageList1;
        listView1.UseCompatibleStateImageBehavior = false;
        listView1.View = View.Details;
        // 
        // columnHeader1
        // 
        resources.ApplyResources(columnHeader1, "columnHeader1");
        // 
        // startWorker
        // 
        startWorker.DoWork += new DoWorkEventHandler(startWorker_DoWork);
        startWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
        // 
        // stopWorker
        // 
        stopWorker.DoWork += new DoWorkEventHandler(stopWorker_DoWork);
        stopWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
        // 
        // restartWorker
        // 
        restartWorker.DoWork += new DoWorkEventHandler(stopWorker_DoWork);
        restartWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(restartWorker_RunWorkerCompleted);
        // 
        // MainForm
        // 
        resources.ApplyResources(this, "$this");
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(listView1);
        Controls.Add(treeView2);
        Controls.Add(toolStrip1);
        Controls.Add(treeView1);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        Name = "MainForm";
        FormClosing += new FormClosingEventHandler(MainForm_FormClosing);
        Shown += new EventHandler(MainForm_Shown);
        Resize += new EventHandler(MainForm_Resize);
        ((ISupportInitialize)eventLog1).EndInit();
        toolStrip1.ResumeLayout(false);
        toolStrip1.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
