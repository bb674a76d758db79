/*
 * Shows a settings dialog for the license server and moves values between its controls and
 * ServerSettings.Default. The constructor sets the UI culture, builds the controls, then fills
 * them from the stored settings. SaveSettings writes the values back and persists them; the save
 * and lock buttons then call GenerateHandshake, which may write a handshake record to
 * EurekaLicenseUtility.HiddenFile. The licenseChanged flag is raised whenever the license path
 * text changes, and it decides whether aliases are cleared and whether a handshake is written.
 * Some selection handlers write to ServerSettings.Default at once, but nothing is persisted until
 * Save() runs.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EurekaLicenseLibrary;

public sealed class ServerSettingsForm : Form
{
	/// <summary>
	/// Used only by OnLoadLicenseClick, to load the license at the stored path.
	/// </summary>
	private EurekaLicense license;

	/// <summary>
	/// Only OnSaveClick sets this, so a lock click compares against the path from the last save in
	/// this dialog, or against the starting empty string.
	/// </summary>
	private string previousLicensePath = "";

	/// <summary>
	/// True once the license path text has changed since the last reset. It gates alias clearing in
	/// SaveSettings and handshake writing in GenerateHandshake.
	/// </summary>
	private bool licenseChanged;

	private IContainer components;

	private TextBox addressTextBox;

	private Label addressLabel;

	private Label portLabel;

	private TextBox portTextBox;

	private Button cancelButton;

	private Button saveButton;

	private Label saveLabel;

	private Label interfaceLabel;

	private ComboBox networkInterfaceComboBox;

	private TextBox licensePathTextBox;

	private Button browseButton;

	private ComboBox languageComboBox;

	private Label timeoutLabel;

	private Label secondsLabel;

	private TextBox timeoutTextBox;

	private Button generateHandshakeButton;

	private Label licenseFileLabel;

	private ComboBox serialTypeComboBox;

	private Button lockButton;

	private Button saveLogButton;

	private Label proxyPortLabel;

	private TextBox proxyPortTextBox;

	private Label proxyAddressLabel;

	private TextBox proxyAddressTextBox;

	private CheckBox enableProxyCheckBox;

	private GroupBox proxyGroupBox;

	private GroupBox serverGroupBox;

	private TextBox monitorPortTextBox;

	private Label monitorPortLabel;

	private TextBox proxyPasswordTextBox;

	private Label proxyPasswordLabel;

	private TextBox proxyUsernameTextBox;

	private Label proxyUsernameLabel;

	private Label masterPasswordLabel;

	private TextBox masterPasswordTextBox;

	private TextBox keepAliveTimeoutTextBox;

	private Label keepAliveTimeoutLabel;

	private CheckBox enableLogCheckBox;

	public ServerSettingsForm()
	{
		// ComponentResourceManager.ApplyResources reads resources for the current UI culture, so
		// the culture must be set before InitializeComponent. UpdateInterface touches the
		// controls, so it must run after InitializeComponent.
		ApplyLanguage();
		InitializeComponent();
		UpdateInterface();
		license = EurekaLicense.Instance;
		NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
		// Only interfaces that are up are listed, by description. Selecting the one that matches
		// the stored description fires OnNetworkInterfaceChanged, which fills the read-only
		// address box.
		foreach (NetworkInterface networkInterface in allNetworkInterfaces)
		{
			if (networkInterface != null && networkInterface.OperationalStatus == OperationalStatus.Up)
			{
				networkInterfaceComboBox.Items.Add(networkInterface.Description.ToString());
				if (networkInterface.Description.ToString() == ServerSettings.Default.NetworkInterface)
				{
					networkInterfaceComboBox.SelectedIndex = networkInterfaceComboBox.Items.Count - 1;
				}
			}
		}
		// If no listed interface matched the stored description, the first one is selected, so an
		// address is still shown.
		if (networkInterfaceComboBox.SelectedIndex < 0 && networkInterfaceComboBox.Items.Count > 0)
		{
			networkInterfaceComboBox.SelectedIndex = 0;
		}
		if (!string.IsNullOrEmpty(ServerSettings.Default.SerialType))
		{
			// IndexOf returns -1 when the stored text is not one of the items, which leaves the
			// combo with no selection.
			serialTypeComboBox.SelectedIndex = serialTypeComboBox.Items.IndexOf(ServerSettings.Default.SerialType);
		}
		else
		{
			serialTypeComboBox.SelectedIndex = 0;
		}
		// Any way of closing other than the save button reports Cancel to the caller.
		base.DialogResult = DialogResult.Cancel;
		// Setting the index fires OnLanguageChanged, which rewrites the in-memory Language setting
		// and refreshes the culture and labels.
		languageComboBox.SelectedIndex = languageComboBox.Items.IndexOf(ServerSettings.Default.Language);
		portTextBox.Text = ServerSettings.Default.Port;
		timeoutTextBox.Text = ServerSettings.Default.Timeout;
		licensePathTextBox.Text = ServerSettings.Default.LicensePath;
		monitorPortTextBox.Text = ServerSettings.Default.MonitorPort;
		// An empty stored monitor port falls back to 8031 in the box, and that value is saved on
		// the next save.
		if (monitorPortTextBox.Text.Length == 0)
		{
			monitorPortTextBox.Text = "8031";
		}
		enableProxyCheckBox.Checked = ServerSettings.Default.UseProxy;
		// The proxy fields are loaded only when the proxy is enabled. SaveSettings blanks them
		// when it is disabled, so the form and the settings stay consistent.
		if (enableProxyCheckBox.Checked)
		{
			proxyAddressTextBox.Text = ServerSettings.Default.ProxyAddress;
			proxyPortTextBox.Text = ServerSettings.Default.ProxyPort;
			proxyUsernameTextBox.Text = ServerSettings.Default.ProxyUsername;
			proxyPasswordTextBox.Text = ServerSettings.Default.ProxyPassword;
		}
		proxyAddressTextBox.Enabled = enableProxyCheckBox.Checked;
		proxyPortTextBox.Enabled = enableProxyCheckBox.Checked;
		proxyUsernameTextBox.Enabled = enableProxyCheckBox.Checked;
		proxyPasswordTextBox.Enabled = enableProxyCheckBox.Checked;
		masterPasswordTextBox.Text = ServerSettings.Default.EuMasterPassword;
		keepAliveTimeoutTextBox.Text = ServerSettings.Default.TimeoutKA;
		// Setting licensePathTextBox.Text above fired OnLicensePathChanged. The reset here keeps
		// the stored path from counting as a user change.
		licenseChanged = false;
		enableLogCheckBox.Checked = ServerSettings.Default.EnableLog;
	}

	private void SaveSettings()
	{
		ServerSettings.Default.Language = languageComboBox.Text;
		ServerSettings.Default.NetworkInterface = networkInterfaceComboBox.Text;
		ServerSettings.Default.Address = addressTextBox.Text;
		ServerSettings.Default.Port = portTextBox.Text;
		ServerSettings.Default.LicensePath = licensePathTextBox.Text;
		ServerSettings.Default.MonitorPort = monitorPortTextBox.Text;
		// A blank or whitespace-only timeout is saved as 60. For example, "   " becomes "60" in
		// both the box and the settings.
		if (string.IsNullOrWhiteSpace(timeoutTextBox.Text.Trim()))
		{
			timeoutTextBox.Text = 60.ToString();
		}
		ServerSettings.Default.Timeout = timeoutTextBox.Text;
		if (string.IsNullOrWhiteSpace(keepAliveTimeoutTextBox.Text.Trim()))
		{
			keepAliveTimeoutTextBox.Text = 60.ToString();
		}
		ServerSettings.Default.TimeoutKA = keepAliveTimeoutTextBox.Text;
		// The certificate path is recorded only when that file exists in the application folder.
		// Otherwise the previously stored value stays.
		string path = AppDomain.CurrentDomain.BaseDirectory + "SerialMaster.bin";
		if (File.Exists(path))
		{
			ServerSettings.Default.CertificateFile = path;
		}
		ServerSettings.Default.SerialType = serialTypeComboBox.Text;
		ServerSettings.Default.UseProxy = enableProxyCheckBox.Checked;
		if (enableProxyCheckBox.Checked)
		{
			ServerSettings.Default.ProxyAddress = proxyAddressTextBox.Text;
			ServerSettings.Default.ProxyPort = proxyPortTextBox.Text;
			ServerSettings.Default.ProxyUsername = proxyUsernameTextBox.Text;
			ServerSettings.Default.ProxyPassword = proxyPasswordTextBox.Text;
		}
		else
		{
			ServerSettings.Default.ProxyAddress = string.Empty;
			ServerSettings.Default.ProxyPort = string.Empty;
			ServerSettings.Default.ProxyUsername = string.Empty;
			ServerSettings.Default.ProxyPassword = string.Empty;
		}
		ServerSettings.Default.EuMasterPassword = masterPasswordTextBox.Text;
		ServerSettings.Default.EnableLog = enableLogCheckBox.Checked;
		// A changed license path empties the alias list before persisting.
		if (licenseChanged)
		{
			ServerSettings.Default.Aliases.Clear();
		}
		ServerSettings.Default.Save();
	}

	private void OnSaveClick(object sender, EventArgs e)
	{
		// Captured before SaveSettings overwrites LicensePath, so GenerateHandshake can tell
		// whether the license file name changed.
		previousLicensePath = ServerSettings.Default.LicensePath;
		SaveSettings();
		GenerateHandshake();
		MessageBox.Show(LocalizedText.GetLocalizedString("Eureka Settings was save, please restart EurekaLicenseServer Service"));
		base.DialogResult = DialogResult.OK;
		Close();
	}

	private void OnCancelClick(object sender, EventArgs e)
	{
		Close();
	}

	private void ServerSettingsFormClosing(object sender, FormClosingEventArgs e)
	{
	}

	private void OnNetworkInterfaceChanged(object sender, EventArgs e)
	{
		// A cleared selection gives -1, and the guard keeps SelectedItem from being used as null.
		// The address is also written to the in-memory settings right away.
		if (networkInterfaceComboBox.SelectedIndex != -1)
		{
			NetworkInterface networkInterfaceByName = NetUtility.GetNetworkInterfaceByName(networkInterfaceComboBox.SelectedItem.ToString());
			addressTextBox.Text = NetUtility.GetNetworkInterfaceAddress(networkInterfaceByName);
			ServerSettings.Default.Address = NetUtility.GetNetworkInterfaceAddress(networkInterfaceByName);
		}
	}

	private void OnBrowseClick(object sender, EventArgs e)
	{
		BrowseLicenseFile();
	}

	private void OnLanguageChanged(object sender, EventArgs e)
	{
		if (languageComboBox.SelectedItem != null)
		{
			ServerSettings.Default.Language = languageComboBox.SelectedItem.ToString();
		}
		ApplyLanguage();
		UpdateInterface();
	}

	private void ApplyLanguage()
	{
		// Only the exact Arabic text selects ar-EG. Any other value, null included, falls to
		// en-US, and LocalizedText then gets the same culture.
		switch (ServerSettings.Default.Language)
		{
		case "Arabic (EG)":
			Thread.CurrentThread.CurrentUICulture = new CultureInfo("ar-EG");
			break;
		case "English (US)":
		default:
			Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
			break;
		}
		LocalizedText.SetUiCulture(Thread.CurrentThread.CurrentUICulture);
	}

	/// <summary>
	/// Relabels only these controls from LocalizedText. Other controls keep the texts set by
	/// InitializeComponent.
	/// </summary>
	private void UpdateInterface()
	{
		base.Text = LocalizedText.GetLocalizedString("Configuration");
		addressLabel.Text = LocalizedText.GetLocalizedString("Address");
		portLabel.Text = LocalizedText.GetLocalizedString("Port");
		cancelButton.Text = LocalizedText.GetLocalizedString("Cancel");
		saveLabel.Text = LocalizedText.GetLocalizedString("Save");
		timeoutLabel.Text = LocalizedText.GetLocalizedString("Timeout");
		interfaceLabel.Text = LocalizedText.GetLocalizedString("Interface");
		licenseFileLabel.Text = LocalizedText.GetLocalizedString("LicenseFile");
		lockButton.Text = LocalizedText.GetLocalizedString("Open");
		proxyAddressLabel.Text = LocalizedText.GetLocalizedString("Address");
		proxyPortLabel.Text = LocalizedText.GetLocalizedString("Port");
		enableProxyCheckBox.Text = LocalizedText.GetLocalizedString("ProxySettings");
	}

	private void OnShowSerialClick(object sender, EventArgs e)
	{
		string serial = EurekaLicenseUtility.GetSerial();
		// A blank or whitespace-only serial shows a warning instead of the serial.
		if (string.IsNullOrEmpty(serial.Trim()))
		{
			MessageBox.Show(LocalizedText.GetLocalizedString("GenerateSerialError"), string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}
		else
		{
			MessageBox.Show(serial, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		}
	}

	private void OnSerialTypeChanged(object sender, EventArgs e)
	{
		ServerSettings.Default.SerialType = serialTypeComboBox.Text;
	}

	private void BrowseLicenseFile()
	{
		OpenFileDialog openFileDialog = new OpenFileDialog();
		openFileDialog.Title = "Select License File";
		// Any result other than Cancel is accepted. Setting the text also fires
		// OnLicensePathChanged.
		if (openFileDialog.ShowDialog() != DialogResult.Cancel)
		{
			licensePathTextBox.Text = openFileDialog.FileName;
			licenseChanged = true;
		}
		openFileDialog.Dispose();
	}

	private void GenerateHandshake()
	{
		string fileName = Path.GetFileName(previousLicensePath);
		string fileName2 = Path.GetFileName(ServerSettings.Default.LicensePath);
		// Stops early when a hidden string exists and the file names match. Only names are
		// compared, so C:\a\lic.dat and D:\b\lic.dat both give lic.dat and count as unchanged.
		if (EurekaLicenseUtility.GetHiddenString() != string.Empty && fileName == fileName2)
		{
			return;
		}
		// Runs only after a path change and for serial types other than "4" and "5". The form is
		// disabled with a wait cursor, and both the success path and the failure path restore it.
		if (licenseChanged && ServerSettings.Default.SerialType != "4" && ServerSettings.Default.SerialType != "5")
		{
			base.Enabled = false;
			base.Cursor = Cursors.WaitCursor;
			try
			{
				// Read before the path checks, so an exception from this call also ends in the
				// failure message.
				string handshakeFromFile = EurekaLicenseUtility.GetHandshakeFromFile(ServerSettings.Default.LicensePath);
				if (!string.IsNullOrEmpty(ServerSettings.Default.LicensePath) && File.Exists(ServerSettings.Default.LicensePath) && !string.IsNullOrEmpty(handshakeFromFile))
				{
					string text = CryptoUtility.EncryptB64(handshakeFromFile);
					// The default record joins the handshake, its encrypted form and a fixed
					// marker with ° separators.
					string text2 = handshakeFromFile + "°" + text + "°Limited";
					// When the hidden file already exists and the code, date-time and sequence are
					// all non-empty, the first part becomes the encrypted date-time plus code, and
					// the marker becomes the sequence.
					if (File.Exists(EurekaLicenseUtility.HiddenFile))
					{
						string text3 = CryptoUtility.ExtractHandshakeCode(handshakeFromFile);
						string handshakeDatetime = EurekaLicenseUtility.GetHandshakeDatetime();
						string handshakeSequence = EurekaLicenseUtility.GetHandshakeSequence();
						if (!string.IsNullOrEmpty(text3) && !string.IsNullOrEmpty(handshakeDatetime) && !string.IsNullOrEmpty(handshakeSequence))
						{
							string s = handshakeDatetime + "°" + text3;
							string s2 = CryptoUtility.EncryptB64(s);
							text2 = s2 + "°" + text + "°" + handshakeSequence;
						}
					}
					File.WriteAllText(EurekaLicenseUtility.HiddenFile, text2, Encoding.UTF8);
					base.Enabled = true;
					base.Cursor = Cursors.Default;
					MessageBox.Show(LocalizedText.GetLocalizedString("GeneratedHandshakeSuccess"));
					return;
				}
				// Sends a missing file or an empty handshake down the same failure path as an
				// exception.
				throw new Exception();
			}
			catch (Exception)
			{
				base.Enabled = true;
				base.Cursor = Cursors.Default;
				MessageBox.Show(LocalizedText.GetLocalizedString("GeneratedHandshakeFailed"), string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
		}
	}

	private void OnLoadLicenseClick(object sender, EventArgs e)
	{
		license.LoadLicense(ServerSettings.Default.LicensePath);
	}

	/// <summary>
	/// Runs the same save and handshake steps as the save button but keeps the dialog open. The
	/// success message appears whatever the handshake outcome was. The reset stops a repeat click
	/// from clearing aliases or regenerating until the path changes again.
	/// </summary>
	private void OnLockClick(object sender, EventArgs e)
	{
		SaveSettings();
		GenerateHandshake();
		MessageBox.Show(LocalizedText.GetLocalizedString("LockSuccessful"), string.Empty, MessageBoxButtons.OK);
		licenseChanged = false;
	}

	private void OnSaveLogClick(object sender, EventArgs e)
	{
		SaveFileDialog saveFileDialog = new SaveFileDialog();
		saveFileDialog.Filter = "Archives (*.zip)|*.zip";
		// The dialog result is not checked. An empty FileName is treated as no choice.
		saveFileDialog.ShowDialog();
		string fileName = saveFileDialog.FileName;
		saveFileDialog.Dispose();
		if (string.IsNullOrEmpty(fileName))
		{
			return;
		}
		if (File.Exists(Logger.LogFile))
		{
			// The log is copied byte for byte, overwriting any existing file at the chosen path.
			File.Copy(Logger.LogFile, fileName, true);
		}
		else
		{
			MessageBox.Show(LocalizedText.GetLocalizedString("LogEmpty"), string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}
	}

	private void OnLicensePathChanged(object sender, EventArgs e)
	{
		licenseChanged = true;
	}

	private void OnEnableProxyChanged(object sender, EventArgs e)
	{
		// Applies the same enabling rule the constructor uses at load.
		proxyAddressTextBox.Enabled = enableProxyCheckBox.Checked;
		proxyPortTextBox.Enabled = enableProxyCheckBox.Checked;
		proxyUsernameTextBox.Enabled = enableProxyCheckBox.Checked;
		proxyPasswordTextBox.Enabled = enableProxyCheckBox.Checked;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// Creates the controls, applies resource-based layout and text to each one, and wires the
	/// events, with layout suspended until everything is set. The serial type and language items
	/// come from resource strings, so the constructor's IndexOf lookups match against those texts.
	/// enableLogCheckBox starts checked here, and the constructor then overwrites it from the
	/// settings.
	/// </summary>
	private void InitializeComponent()
	{
		ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(ServerSettingsForm));
		addressLabel = new Label();
		portLabel = new Label();
		cancelButton = new Button();
		saveButton = new Button();
		saveLabel = new Label();
		interfaceLabel = new Label();
		networkInterfaceComboBox = new ComboBox();
		browseButton = new Button();
		languageComboBox = new ComboBox();
		timeoutLabel = new Label();
		secondsLabel = new Label();
		timeoutTextBox = new TextBox();
		licensePathTextBox = new TextBox();
		portTextBox = new TextBox();
		addressTextBox = new TextBox();
		generateHandshakeButton = new Button();
		licenseFileLabel = new Label();
		serialTypeComboBox = new ComboBox();
		lockButton = new Button();
		saveLogButton = new Button();
		proxyPortLabel = new Label();
		proxyPortTextBox = new TextBox();
		proxyAddressLabel = new Label();
		proxyAddressTextBox = new TextBox();
		enableProxyCheckBox = new CheckBox();
		proxyGroupBox = new GroupBox();
		proxyPasswordTextBox = new TextBox();
		proxyPasswordLabel = new Label();
		proxyUsernameTextBox = new TextBox();
		proxyUsernameLabel = new Label();
		serverGroupBox = new GroupBox();
		keepAliveTimeoutTextBox = new TextBox();
		keepAliveTimeoutLabel = new Label();
		monitorPortTextBox = new TextBox();
		monitorPortLabel = new Label();
		masterPasswordLabel = new Label();
		masterPasswordTextBox = new TextBox();
		enableLogCheckBox = new CheckBox();
		proxyGroupBox.SuspendLayout();
		serverGroupBox.SuspendLayout();
		SuspendLayout();
		componentResourceManager.ApplyResources(addressLabel, "Address");
		addressLabel.Name = "Address";
		componentResourceManager.ApplyResources(portLabel, "Port");
		portLabel.Name = "Port";
		componentResourceManager.ApplyResources(cancelButton, "Cancel");
		cancelButton.Name = "Cancel";
		cancelButton.UseVisualStyleBackColor = true;
		cancelButton.Click += OnCancelClick;
		componentResourceManager.ApplyResources(saveButton, "Save");
		saveButton.Name = "Save";
		saveButton.UseVisualStyleBackColor = true;
		saveButton.Click += OnSaveClick;
		componentResourceManager.ApplyResources(saveLabel, "SaveLabel");
		saveLabel.Name = "Save";
		componentResourceManager.ApplyResources(interfaceLabel, "Interface");
		interfaceLabel.Name = "Interface";
		componentResourceManager.ApplyResources(networkInterfaceComboBox, "NetworkInterface");
		networkInterfaceComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
		networkInterfaceComboBox.FormattingEnabled = true;
		networkInterfaceComboBox.Name = "NetworkInterface";
		networkInterfaceComboBox.SelectedIndexChanged += OnNetworkInterfaceChanged;
		componentResourceManager.ApplyResources(browseButton, "FolderBrowser");
		browseButton.Name = "FolderBrowser";
		browseButton.UseVisualStyleBackColor = true;
		browseButton.Click += OnBrowseClick;
		componentResourceManager.ApplyResources(languageComboBox, "Language");
		languageComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
		languageComboBox.FormattingEnabled = true;
		languageComboBox.Items.AddRange(new object[2]
		{
			componentResourceManager.GetString("English (US)"),
			componentResourceManager.GetString("Arabic (EG)")
		});
		languageComboBox.Name = "Language";
		languageComboBox.SelectedIndexChanged += OnLanguageChanged;
		componentResourceManager.ApplyResources(timeoutLabel, "Timeout");
		timeoutLabel.Name = "Timeout";
		componentResourceManager.ApplyResources(secondsLabel, "Seconds");
		secondsLabel.Name = "Seconds";
		componentResourceManager.ApplyResources(timeoutTextBox, "TimeoutText");
		timeoutTextBox.Name = "Timeout";
		componentResourceManager.ApplyResources(licensePathTextBox, "LicensePath");
		licensePathTextBox.Name = "LicensePath";
		licensePathTextBox.TextChanged += OnLicensePathChanged;
		componentResourceManager.ApplyResources(portTextBox, "PortText");
		portTextBox.Name = "Port";
		componentResourceManager.ApplyResources(addressTextBox, "AddressText");
		addressTextBox.Name = "Address";
		addressTextBox.ReadOnly = true;
		componentResourceManager.ApplyResources(generateHandshakeButton, "GenerateHandshake");
		generateHandshakeButton.Name = "GenerateHandshake";
		generateHandshakeButton.UseVisualStyleBackColor = true;
		generateHandshakeButton.Click += OnShowSerialClick;
		componentResourceManager.ApplyResources(licenseFileLabel, "LicenseFile");
		licenseFileLabel.Name = "LicenseFile";
		componentResourceManager.ApplyResources(serialTypeComboBox, "SerialType");
		serialTypeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
		serialTypeComboBox.FormattingEnabled = true;
		serialTypeComboBox.Items.AddRange(new object[3]
		{
			componentResourceManager.GetString("Trial Serial"),
			componentResourceManager.GetString("Permanent Serial"),
			componentResourceManager.GetString("Floating Serial")
		});
		serialTypeComboBox.Name = "SerialType";
		serialTypeComboBox.SelectedIndexChanged += OnSerialTypeChanged;
		componentResourceManager.ApplyResources(lockButton, "Open");
		lockButton.Name = "Open";
		lockButton.UseVisualStyleBackColor = true;
		lockButton.Click += OnLockClick;
		componentResourceManager.ApplyResources(saveLogButton, "OpenLogFile");
		saveLogButton.Name = "OpenLogFile";
		saveLogButton.UseVisualStyleBackColor = true;
		saveLogButton.Click += OnSaveLogClick;
		componentResourceManager.ApplyResources(proxyPortLabel, "Port");
		proxyPortLabel.Name = "Port";
		componentResourceManager.ApplyResources(proxyPortTextBox, "ProxyPort");
		proxyPortTextBox.Name = "ProxyPort";
		componentResourceManager.ApplyResources(proxyAddressLabel, "Address");
		proxyAddressLabel.Name = "Address";
		componentResourceManager.ApplyResources(proxyAddressTextBox, "ProxyAddress");
		proxyAddressTextBox.Name = "ProxyAddress";
		componentResourceManager.ApplyResources(enableProxyCheckBox, "EnableProxy");
		enableProxyCheckBox.Name = "EnableProxy";
		enableProxyCheckBox.UseVisualStyleBackColor = true;
		enableProxyCheckBox.CheckedChanged += OnEnableProxyChanged;
		componentResourceManager.ApplyResources(proxyGroupBox, "ProxySetting");
		proxyGroupBox.Controls.Add(proxyPasswordTextBox);
		proxyGroupBox.Controls.Add(proxyPasswordLabel);
		proxyGroupBox.Controls.Add(proxyUsernameTextBox);
		proxyGroupBox.Controls.Add(proxyUsernameLabel);
		proxyGroupBox.Controls.Add(proxyPortTextBox);
		proxyGroupBox.Controls.Add(proxyAddressTextBox);
		proxyGroupBox.Controls.Add(enableProxyCheckBox);
		proxyGroupBox.Controls.Add(proxyPortLabel);
		proxyGroupBox.Controls.Add(proxyAddressLabel);
		proxyGroupBox.Name = "ProxySetting";
		proxyGroupBox.TabStop = false;
		componentResourceManager.ApplyResources(proxyPasswordTextBox, "PasswordText");
		proxyPasswordTextBox.Name = "Password";
		proxyPasswordTextBox.UseSystemPasswordChar = true;
		componentResourceManager.ApplyResources(proxyPasswordLabel, "Password");
		proxyPasswordLabel.Name = "Password";
		componentResourceManager.ApplyResources(proxyUsernameTextBox, "UsernameText");
		proxyUsernameTextBox.Name = "Username";
		componentResourceManager.ApplyResources(proxyUsernameLabel, "Username");
		proxyUsernameLabel.Name = "Username";
		componentResourceManager.ApplyResources(serverGroupBox, "EurekaLicenseServer");
		serverGroupBox.Controls.Add(keepAliveTimeoutTextBox);
		serverGroupBox.Controls.Add(keepAliveTimeoutLabel);
		serverGroupBox.Controls.Add(monitorPortTextBox);
		serverGroupBox.Controls.Add(monitorPortLabel);
		serverGroupBox.Controls.Add(addressTextBox);
		serverGroupBox.Controls.Add(addressLabel);
		serverGroupBox.Controls.Add(portTextBox);
		serverGroupBox.Controls.Add(portLabel);
		serverGroupBox.Controls.Add(timeoutTextBox);
		serverGroupBox.Controls.Add(secondsLabel);
		serverGroupBox.Controls.Add(networkInterfaceComboBox);
		serverGroupBox.Controls.Add(interfaceLabel);
		serverGroupBox.Name = "EurekaLicenseServer";
		serverGroupBox.TabStop = false;
		componentResourceManager.ApplyResources(keepAliveTimeoutTextBox, "TimeoutKAText");
		keepAliveTimeoutTextBox.Name = "TimeoutKA";
		componentResourceManager.ApplyResources(keepAliveTimeoutLabel, "TimeoutKA");
		keepAliveTimeoutLabel.Name = "TimeoutKA";
		componentResourceManager.ApplyResources(monitorPortTextBox, "MonitorPort");
		monitorPortTextBox.Name = "Port";
		componentResourceManager.ApplyResources(monitorPortLabel, "MonitoringPort");
		monitorPortLabel.Name = "MonitoringPort";
		componentResourceManager.ApplyResources(masterPasswordLabel, "MasterPswd");
		masterPasswordLabel.Name = "MasterPswd";
		componentResourceManager.ApplyResources(masterPasswordTextBox, "EuMasterPassword");
		masterPasswordTextBox.Name = "EuMasterPassword";
		masterPasswordTextBox.UseSystemPasswordChar = true;
		componentResourceManager.ApplyResources(enableLogCheckBox, "EnableLog");
		enableLogCheckBox.Checked = true;
		enableLogCheckBox.CheckState = CheckState.Checked;
		enableLogCheckBox.Name = "EnableLog";
		enableLogCheckBox.UseVisualStyleBackColor = true;
		componentResourceManager.ApplyResources(this, "$this");
		AutoScaleMode = AutoScaleMode.Font;
		Controls.Add(enableLogCheckBox);
		Controls.Add(masterPasswordTextBox);
		Controls.Add(masterPasswordLabel);
		Controls.Add(serverGroupBox);
		Controls.Add(proxyGroupBox);
		Controls.Add(saveLogButton);
		Controls.Add(lockButton);
		Controls.Add(serialTypeComboBox);
		Controls.Add(licenseFileLabel);
		Controls.Add(generateHandshakeButton);
		Controls.Add(timeoutLabel);
		Controls.Add(languageComboBox);
		Controls.Add(browseButton);
		Controls.Add(licensePathTextBox);
		Controls.Add(saveLabel);
		Controls.Add(saveButton);
		Controls.Add(cancelButton);
		base.FormBorderStyle = FormBorderStyle.FixedSingle;
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		base.Name = "SerialConfigEureka";
		base.ShowInTaskbar = false;
		base.FormClosing += ServerSettingsFormClosing;
		proxyGroupBox.ResumeLayout(false);
		proxyGroupBox.PerformLayout();
		serverGroupBox.ResumeLayout(false);
		serverGroupBox.PerformLayout();
		ResumeLayout(false);
		PerformLayout();
	}
}
