/*
 * Keeps client connection, proxy, logging and alias settings and stores them as an indented UTF-8
 * XML file under the common application data folder. Default creates one shared instance and fills
 * it with Load on first access; later changes reach disk only when Save is called. Save rewrites
 * the whole file and turns the proxy and master passwords into Base64 through CryptoUtility with
 * the fixed entropy and vector. Load reads elements by name and decrypts those two values with the
 * same arrays. CheckSettings reports whether the required connection values are non-empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace EurekaLicenseLibrary
{
    public class ServerSettings
    {
        #region Variabili private
        /// <summary>
        /// Backing field for Default; it stays null until Default is first read, and from then on
        /// every caller of Default gets this same object.
        /// </summary>
        private static ServerSettings _default;
        string _address = string.Empty;
        string _port = string.Empty;
        /// <summary>
        /// Starting value for the monitor port; Load also falls back to "4448" when the stored
        /// value is zero or is not an integer.
        /// </summary>
        string _monitorPort = "4448";

        string _certificateFile = String.Empty;
        /// <summary>
        /// Timeout, like TimeoutKA, is kept as a string and is written and read back as-is without
        /// any numeric check.
        /// </summary>
        string _timeout = "30";

        string _networkInterface = String.Empty;

        string _licensePath = String.Empty;
        string _language = String.Empty;

        string _serialType = String.Empty;

        string _proxyAddress = String.Empty;
        string _proxyPort = String.Empty;
        string _proxyUsername = String.Empty;
        string _proxyPassword = String.Empty;

        /// <summary>
        /// Written as alias elements carrying Key and Value attributes. Load adds to this
        /// dictionary, so a key repeated in the file makes Add throw; the catch in Load logs it,
        /// and every element after that point is left unread.
        /// </summary>
        Dictionary<String, String> _aliases = new Dictionary<String, String>();

        bool _trace = false;

        // Default to true.
        bool _localhost = true;

        string _wcfAddress = String.Empty;
        string _wcfPort = String.Empty;

        bool _useProxy = false;
        bool _enableLog = true;

        /// <summary>
        /// appdata, configurationFolder and filename are combined by SettingsFile into the full
        /// path, which ends in EurekaLicense then client.cfg.
        /// </summary>
        string appdata = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string configurationFolder = "EurekaLicense";
        string filename = "client.cfg";

        // Settings for saving passwords securely
        private byte[] entropy = System.Text.Encoding.UTF8.GetBytes("EurekaLicenseMainPasswordEntropy");
        /// <summary>
        /// The same entropy and vector arrays go to EncryptB64 in Save and to DecryptB64 in Load,
        /// so both directions use identical inputs.
        /// </summary>
        private byte[] vector = System.Text.Encoding.UTF8.GetBytes("EurekaV1ctor0000");
        /// <summary>
        /// Held as plain text in memory and exposed as EuMasterPassword; only the EMPassword
        /// element in the file holds the encrypted form.
        /// </summary>
        private String _masterPassword = String.Empty;
        string _timeoutKA = "30";
        #endregion

        // Proprietà di accesso pubbliche
        #region Proprietà di accesso pubbliche
        public static ServerSettings Default
        {
            // On first access, creates the instance and loads it from disk. If the file is missing
            // or cannot be read, the instance keeps its field defaults, because Load handles its
            // own errors.
            get
            {
                if (_default == null)
                {
                    _default = new ServerSettings();
                    _default.Load();
                }
                return _default;
            }
        }

        /// <summary>
        /// Writes every setting to SettingsFile and replaces the whole file. Any exception is
        /// caught and dropped, so the method returns normally whether or not the file was written.
        /// </summary>
        public void Save()
        {
            XmlTextWriter xtw = null;
            Stream writer = null;

            try
            {
                string configurationDirectory = Path.Combine(appdata, configurationFolder);

                // The directory is only created when neither the file nor the directory exists; an
                // existing file implies its directory already exists.
                if (!File.Exists(SettingsFile) && !Directory.Exists(configurationDirectory))
                {
                    Directory.CreateDirectory(configurationDirectory);
                }

                String encryptedProxyPassword = String.Empty;

                // An empty password is written as an empty element and is not encrypted, which
                // matches Load: it only decrypts non-empty values.
                if ((_proxyPassword != string.Empty))
                    encryptedProxyPassword = CryptoUtility.EncryptB64(_proxyPassword, entropy, vector);

                String encryptedMasterPassword = String.Empty;
                if ((_masterPassword != string.Empty))
                    encryptedMasterPassword = CryptoUtility.EncryptB64(_masterPassword, entropy, vector);

                // FileMode.Create truncates an existing file, so the previous content is gone as
                // soon as this stream opens.
                writer = new FileStream(SettingsFile, FileMode.Create);
                xtw = new XmlTextWriter(writer, Encoding.UTF8);
                xtw.Formatting = Formatting.Indented;
                xtw.WriteStartDocument();

                xtw.WriteStartElement("configuration");

                // Language is written inside a guid element, while every other option goes under
                // options. Load matches elements by name alone, so this nesting has no effect on
                // reading.
                xtw.WriteStartElement("guid");
                xtw.WriteElementString("Language", _language);
                xtw.WriteEndElement();

                // Inizio opzioni
                xtw.WriteStartElement("options");
                // bool.ToString yields "True" or "False", and bool.TryParse in Load accepts both
                // forms.
                xtw.WriteElementString("Localhost", _localhost.ToString());
                xtw.WriteElementString("WcfAddress", _wcfAddress);
                xtw.WriteElementString("WcfPort", _wcfPort);

                xtw.WriteElementString("Address", _address);
                xtw.WriteElementString("Port", _port);
                xtw.WriteElementString("MonitorPort", _monitorPort);

                xtw.WriteElementString("CertificateFile", _certificateFile);

                xtw.WriteElementString("Timeout", _timeout);

                xtw.WriteElementString("NetworkInterface", _networkInterface);

                xtw.WriteElementString("LicensePath", _licensePath);

                xtw.WriteElementString("SerialType", _serialType);

                xtw.WriteElementString("UseProxy", _useProxy.ToString());
                xtw.WriteElementString("ProxyAddress", _proxyAddress);
                xtw.WriteElementString("ProxyPort", _proxyPort);
                xtw.WriteElementString("ProxyUsername", _proxyUsername);
                // This is the Base64 text from EncryptB64, or an empty string when no proxy
                // password is set.
                xtw.WriteElementString("ProxyPassword", encryptedProxyPassword);

                xtw.WriteElementString("Trace", _trace.ToString());

                xtw.WriteElementString("EMPassword", encryptedMasterPassword);
                xtw.WriteElementString("TimeoutKA", _timeoutKA);
                xtw.WriteElementString("EnableLog", _enableLog.ToString());

                xtw.WriteEndElement();
                // Fine opzioni

                // Inizio aliases
                xtw.WriteStartElement("aliases");
                // Each alias becomes an empty element whose Key and Value are attributes.
                // XmlTextWriter escapes the attribute text, so keys containing quotes or
                // ampersands survive a round trip.
                foreach (String key in _aliases.Keys)
                {
                    xtw.WriteStartElement("alias");
                    xtw.WriteAttributeString("Key", key);
                    xtw.WriteAttributeString("Value", _aliases[key]);
                    xtw.WriteEndElement();
                }
                xtw.WriteEndElement();
                // Fine aliases

                xtw.WriteEndElement();

                xtw.WriteEndDocument();

                // Flush pushes the buffered XML to the stream before the finally block closes it.
                xtw.Flush();
            }
            catch (Exception ex)
            {

            }  // end try

            finally
            {
                // Closing the XmlTextWriter also closes its underlying stream; the second Close on
                // the same FileStream has no further effect.
                if ((xtw != null)) xtw.Close();
                if ((writer != null)) writer.Close();

            }  // end try
        }  // end Save

        /// <summary>
        /// Reads SettingsFile node by node and assigns the text of each known element to its field.
        /// Elements absent from the file keep their current values, unknown elements are ignored,
        /// and nothing happens when the file does not exist.
        /// </summary>
        public void Load()
        {
            XmlTextReader xtr;
            Stream reader = null;

            xtr = null;

            try
            {
                if (File.Exists(SettingsFile))
                {
                    reader = new FileStream(SettingsFile, FileMode.Open);
                    xtr = new XmlTextReader(reader);
                    // Prohibit makes a file that contains a DTD throw; the catch below logs the
                    // error, and the remaining settings stay unread.
                    xtr.DtdProcessing = DtdProcessing.Prohibit;

                    while (xtr.Read())
                    {
                        // Avanzo di un nodo
                        if (XmlNodeType.Element == xtr.NodeType)
                        {
                            // Elements are matched by name only, so their parent (options, guid or
                            // aliases) does not matter, and a repeated element overwrites the
                            // earlier value.
                            switch (xtr.Name)
                            {
                                case "Address":
                                    {
                                        // For "<Port>8080</Port>", Read moves onto the text node
                                        // and Value is "8080". For "<Port />" no Read happens and
                                        // the element's Value is "". For "<Port></Port>", Read
                                        // lands on the end tag, so Value is also "".
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        _address = xtr.Value;
                                        break;
                                    }
                                case "Port":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        _port = xtr.Value;
                                        break;
                                    }
                                case "MonitorPort":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        // Worked cases: "5000" is kept; "0" becomes "4448"; "abc"
                                        // or an empty value makes Int32.Parse throw, which also
                                        // gives "4448". A negative number such as "-1" passes and
                                        // is stored as-is.
                                        String port = xtr.Value;

                                        try
                                        {
                                            int aux = Int32.Parse(port);
                                            if (aux != 0)
                                                _monitorPort = xtr.Value;
                                            else
                                                _monitorPort = "4448";
                                        }
                                        catch (Exception)
                                        {
                                            _monitorPort = "4448";
                                        }
                                        break;
                                    }
                                case "CertificateFile":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        // Only the certificate path is trimmed; every other text
                                        // value is stored exactly as read, surrounding whitespace
                                        // included.
                                        _certificateFile = xtr.Value.Trim();
                                        break;
                                    }
                                case "Timeout":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        _timeout = xtr.Value;
                                        break;
                                    }
                                case "NetworkInterface":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        _networkInterface = xtr.Value;
                                        break;
                                    }
                                case "LicensePath":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        _licensePath = xtr.Value;
                                        break;
                                    }
                                case "Language":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        _language = xtr.Value;
                                        break;
                                    }
                                case "SerialType":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        _serialType = xtr.Value;
                                        break;
                                    }
                                case "ProxyAddress":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        _proxyAddress = xtr.Value;
                                        break;
                                    }
                                case "ProxyPort":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        _proxyPort = xtr.Value;
                                        break;
                                    }
                                case "ProxyUsername":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        _proxyUsername = xtr.Value;
                                        break;
                                    }
                                case "ProxyPassword":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        String pPass = String.Empty;
                                        // An empty element leaves the password empty without
                                        // calling DecryptB64, which mirrors Save writing an empty
                                        // element for an empty password.
                                        if (xtr.Value != string.Empty)
                                            pPass = CryptoUtility.DecryptB64(xtr.Value, entropy, vector);
                                        _proxyPassword = pPass;
                                        break;
                                    }
                                case "alias":
                                    {
                                        // MoveToAttribute returns false when the attribute is
                                        // absent, so an alias lacking Key or Value is skipped and
                                        // nothing is added.
                                        if ((!xtr.MoveToAttribute("Key")))
                                            break;

                                        String key = xtr.Value;

                                        if ((!xtr.MoveToAttribute("Value")))
                                            break;

                                        // Dictionary.Add throws on a key that is already present,
                                        // either a duplicate alias in the file or one added before
                                        // Load ran, and that aborts the rest of the read.
                                        _aliases.Add(key, xtr.Value);
                                        break;
                                    }
                                case "Trace":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        // TryParse sets _trace to false when it fails, so the
                                        // explicit assignment matches the field's default.
                                        if ((!bool.TryParse(xtr.Value, out _trace)))
                                        {
                                            _trace = false;
                                        }
                                        break;
                                    }
                                case "Localhost":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        // TryParse has already set _localhost to false on failure;
                                        // this branch restores true, so an unparsable value keeps
                                        // the documented default.
                                        if ((!bool.TryParse(xtr.Value, out _localhost)))
                                        {
                                            _localhost = true;
                                        }
                                        break;
                                    }
                                case "WcfAddress":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        _wcfAddress = xtr.Value;
                                        break;
                                    }
                                case "WcfPort":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        _wcfPort = xtr.Value;
                                        break;
                                    }
                                case "EMPassword":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        String pPass = String.Empty;
                                        if (xtr.Value != string.Empty)
                                            pPass = CryptoUtility.DecryptB64(xtr.Value, entropy, vector);
                                        _masterPassword = pPass;
                                        break;
                                    }
                                case "TimeoutKA":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        _timeoutKA = xtr.Value;
                                        break;
                                    }
                                case "UseProxy":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        // On a parse failure the proxy stays disabled, the same
                                        // result TryParse already gives.
                                        if ((!bool.TryParse(xtr.Value, out _useProxy)))
                                        {
                                            _useProxy = false;
                                        }
                                        break;
                                    }
                                case "EnableLog":
                                    {
                                        if (!xtr.IsEmptyElement) xtr.Read();
                                        // As with Localhost, a failed parse is turned back into
                                        // true, because TryParse would otherwise leave logging
                                        // disabled.
                                        if ((!bool.TryParse(xtr.Value, out _enableLog)))
                                        {
                                            _enableLog = true;
                                        }
                                        break;
                                    }
                            }  // end switch
                        }  // end if
                    }  // end while
                }  // end if
            }
            catch (Exception ex)
            {
                // Only the message is logged. Fields assigned before the failing node keep their
                // new values, and later fields keep whatever they held.
                Logger.Error("ServerSettings", ex.Message);
            }
            finally
            {
                // Closing the reader also closes the file stream; the second Close has no further
                // effect.
                if (xtr != null) xtr.Close();
                if (reader != null) reader.Close();
            }
        }  // end Load

        /// <summary>
        /// The path is rebuilt from appdata, configurationFolder and filename on every read and is
        /// never cached.
        /// </summary>
        public string SettingsFile
        {
            get
            {
                string ConfigurationDirectory = Path.Combine(appdata, this.configurationFolder);
                ConfigurationDirectory = Path.Combine(ConfigurationDirectory, this.filename);
                return ConfigurationDirectory;
            }
        }

        // Impostazioni di connessione
        public String Address
        {
            get { return _address; }
            set { _address = value; }
        }

        public String Port
        {
            get { return _port; }
            set { _port = value; }
        }

        public String CertificateFile
        {
            get { return _certificateFile; }
            set { _certificateFile = value; }
        }

        public String Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        public String NetworkInterface
        {
            get { return _networkInterface; }
            set { _networkInterface = value; }
        }

        public String LicensePath
        {
            get { return _licensePath; }
            set { _licensePath = value; }
        }

        public String Language
        {
            get { return _language; }
            set { _language = value; }
        }

        public String SerialType
        {
            get { return _serialType; }
            set { _serialType = value; }
        }

        // Proxy options
        public bool EnableLog
        {
            get { return _enableLog; }
            set { _enableLog = value; }
        }

        public bool UseProxy
        {
            get { return _useProxy; }
            set { _useProxy = value; }
        }

        public String ProxyAddress
        {
            get { return _proxyAddress; }
            set { _proxyAddress = value; }
        }

        public String ProxyPort
        {
            get { return _proxyPort; }
            set { _proxyPort = value; }
        }

        public String ProxyUsername
        {
            get { return _proxyUsername; }
            set { _proxyUsername = value; }
        }

        /// <summary>
        /// Returns the decrypted plain text; encryption happens only while writing the file.
        /// </summary>
        public String ProxyPassword
        {
            get { return _proxyPassword; }
            set { _proxyPassword = value; }
        }

        /// <summary>
        /// The setter replaces the dictionary that Save iterates and that Load adds entries to.
        /// </summary>
        public Dictionary<String, String> Aliases
        {
            get { return _aliases; }
            set { _aliases = value; }
        }

        public bool Trace
        {
            get { return _trace; }
            set { _trace = value; }
        }

        public bool Localhost
        {
            get { return _localhost; }
            set { _localhost = value; }
        }

        public String WcfAddress
        {
            get { return _wcfAddress; }
            set { _wcfAddress = value; }
        }

        public String WcfPort
        {
            get { return _wcfPort; }
            set { _wcfPort = value; }
        }

        public String MonitorPort
        {
            get { return _monitorPort; }
            set { _monitorPort = value; }
        }

        /// <summary>
        /// Persisted as the EMPassword element, encrypted with the same entropy and vector as the
        /// proxy password.
        /// </summary>
        public String EuMasterPassword
        {
            get { return _masterPassword; }
            set { _masterPassword = value; }
        }

        public String TimeoutKA
        {
            get { return _timeoutKA; }
            set { _timeoutKA = value; }
        }

        /// <summary>
        /// A fixed name that is neither saved nor loaded.
        /// </summary>
        public String ServiceName
        {
            get { return "EurekaLicenseService"; }
        }

        #endregion

        #region Funzioni pubbliche

        /// <summary>
        /// Returns true only when all eight listed string settings are non-null and non-empty;
        /// values made only of whitespace still pass. Proxy, WCF, alias, password and TimeoutKA
        /// values are not checked, and none of the values is checked for format.
        /// </summary>
        public bool CheckSettings()
        {
            if (string.IsNullOrEmpty(_networkInterface))
                return false;

            if (string.IsNullOrEmpty(_address))
                return false;

            if (string.IsNullOrEmpty(_port))
                return false;

            if (string.IsNullOrEmpty(_monitorPort))
                return false;

            if (string.IsNullOrEmpty(_licensePath))
                return false;

            if (string.IsNullOrEmpty(_certificateFile))
                return false;

            if (string.IsNullOrEmpty(_language))
                return false;

            if (string.IsNullOrEmpty(_timeout))
                return false;

            return true;
        }

        #endregion    // Funzioni pubbliche
    }
}
