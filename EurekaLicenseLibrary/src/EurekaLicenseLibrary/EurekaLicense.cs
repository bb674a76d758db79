/*
 * Loads and enforces a product license kept as a single shared instance. A license comes either
 * from a memory key, which turns on fixed modules by index, or from an encrypted XML file that is
 * decrypted, parsed into modules, module-license packages and floating modules, and checked
 * against a serial or dongle and a device fingerprint. Callers then check out and return seats
 * through the Require/Release pairs. Each pair changes a counter or an Available flag under one
 * shared lock. Integer codes report the result: 0 means success, -1 means the item was found but
 * has no free seat, and -2 means the item was not found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using System.IO;
using System.Text;
using dktools;

namespace EurekaLicenseLibrary
{
	/// <summary>
	/// Singleton that owns every loaded module, package and floating module, plus the license
	/// metadata. It is reached only through Instance, because the constructor is private.
	/// </summary>
	public class EurekaLicense
	{
		/// <summary>
		/// Created lazily by Instance and then reused for the life of the process.
		/// </summary>
		private static EurekaLicense __instance;

		/// <summary>
		/// Fingerprint read from the license's handshake element. For serial types other than the
		/// dongle ones, LoadLicense compares it with the device's hidden string.
		/// </summary>
		private string mHandshake = string.Empty;
	    /// <summary>
	    /// Holds the last failure reason set by LoadLicense(string), including the message of any
	    /// exception it caught.
	    /// </summary>
	    private string mErrorText = string.Empty;
	    /// <summary>
	    /// Filled from EurekaLicenseUtility.GetSerial in the constructor. LoadLicense(string) uses
	    /// it as the decryption serial when it is not empty.
	    /// </summary>
	    private string mSerial = string.Empty;

		private bool mLoaded = false;
	    /// <summary>
	    /// While true, released packages and floating modules stay unavailable instead of returning
	    /// to the pool.
	    /// </summary>
	    private bool mLocked = false;

	    /// <summary>
	    /// Guards the module lists and their counters. GetModule takes it again from inside
	    /// RequireModule and ReleaseModule, which works because C# locks are reentrant on the same
	    /// thread.
	    /// </summary>
	    private object lockObj;
	    /// <summary>
	    /// Per-module seat counters. Count is the number of free seats: RequireModule lowers it and
	    /// ReleaseModule raises it.
	    /// </summary>
	    private List<EurekaModule> mModulesList;
	    /// <summary>
	    /// One entry per "modules" block read from a version 2 or later license. Each entry is
	    /// checked out whole through its Available flag.
	    /// </summary>
	    private List<EurekaModuleLicense> mModuleLicenses;
	    /// <summary>
	    /// Floating modules from "floatingModule" blocks. Each one is a single seat tracked by
	    /// Available.
	    /// </summary>
	    private List<EurekaFloatingModule> mModulesLicensesFloating;
	    /// <summary>
	    /// Part of the alias key, together with mID and the package index, converted to Unix time.
	    /// </summary>
	    private DateTime mLastEdit;

	    public const string DATE_FORMAT = "dd/MM/yyyy";
	    private string mID = string.Empty;
        /// <summary>
        /// Stays 2 unless the license's version attribute overwrites it. Versions below 2 skip
        /// every "modules" and "floatingModule" block, and only version 1 reads standalone "module"
        /// elements.
        /// </summary>
        private int mVersion = 2;

		private string mOEM = "Jallerio Garrator s.r.l.";
	    private bool mResalable = true;
        private bool mEducational = false;
        private string mReseller = string.Empty;
        private string mFinalUser = string.Empty;
        private string mKeyDealer = string.Empty;
        private string mKeyCustomer = string.Empty;
	    /// <summary>
	    /// en-US culture, used for every date parsed from license XML, so a date like "12/31/2030"
	    /// is read month-first whatever the machine's locale.
	    /// </summary>
	    private System.Globalization.CultureInfo en;
	    private bool encryptAdmin = false;

	    /// <summary>
	    /// Starts with empty lists and the unlocked, unloaded state, and reads the serial once. A
	    /// serial installed later must go through the Serial setter.
	    /// </summary>
	    private EurekaLicense ()
		{
            mLoaded = false;
            mLocked = false;
            lockObj = new object();
            mModulesList = new List<EurekaModule>();
		    mModuleLicenses = new List<EurekaModuleLicense>();
            mModulesLicensesFloating = new List<EurekaFloatingModule>();

            mSerial = EurekaLicenseUtility.GetSerial();

            en = CultureInfo.GetCultureInfo("en-US");
		}

		/// <summary>
		/// The first access builds the instance. Every later access returns that same object.
		/// </summary>
		public static EurekaLicense Instance {
			get {
				if (__instance == null) {
					__instance = new EurekaLicense ();
				}
				return __instance;
			}
		}

        public string ErrorMessage {
            get { return mErrorText; }
        }

        /// <summary>
        /// Joins module names with ";" and closes the string with "}". For example, modules A and B
        /// give "A;B;}", and an empty list gives just "}".
        /// </summary>
        public string GetAvailableModules () {
            string available = string.Empty;
            int pos;
            lock (lockObj) {
                for (pos = 0; pos < mModulesList.Count; pos++)
                {
                    available += mModulesList[pos].Name;
                    available += ";";
                }
            }
            // The "}" terminator is added even when no module exists, so a caller can always
            // expect at least one character.
            available += "}";
            return available;
        }

	    /// <summary>
	    /// Same format as GetAvailableModules, but built from package names. Two packages P and Q
	    /// give "P;Q;}".
	    /// </summary>
	    public string GetAvailableLicenses()
	    {
	        string available = string.Empty;
	        lock (lockObj)
	        {
	            foreach (EurekaModuleLicense license in mModuleLicenses)
	            {
	                available += license.Name;
	                available += ";";
	            }
	        }
	        available += "}";
	        return available;
	    }

	    /// <summary>
	    /// Finds the first package whose name equals modlic and lists only its modules with Count
	    /// above 0. For example, modules X (count 1) and Y (count 0) give "X;}". An unknown name
	    /// returns an empty string instead of "}", so the two cases can be told apart.
	    /// </summary>
	    public string GetAvailableLicenseModules(string modlic)
	    {
	        lock (lockObj)
	        {
	            foreach (EurekaModuleLicense license in mModuleLicenses)
	            {
	                if (license.Name == modlic)
	                {
	                    string available = string.Empty;
	                    foreach (EurekaModule module in license.Modules)
	                    {
	                        if (module.Count > 0)
	                        {
	                            available += module.Name;
	                            available += ";";
	                        }
	                    }
	                    available += "}";
	                    return available;
	                }
	            }
	        }
	        return string.Empty;
	    }

	    /// <summary>
	    /// Returns a new array of module names copied under the lock. Later changes to the list do
	    /// not show up in it.
	    /// </summary>
	    public object[] GetModulesList () {
            ArrayList list = new ArrayList();
            int pos;
            lock (lockObj) {
                for (pos = 0; pos < mModulesList.Count; pos ++) {
                    list.Add(mModulesList[pos].Name);
                }
            }
            return list.ToArray();
        }
		
		/// <summary>
		/// Returns the module objects themselves in a new array. The array is new, but its elements
		/// are the live counters.
		/// </summary>
		public object[] GetEurekaModuleArray () {
		    ArrayList list;
			int pos;
			lock (lockObj) {
				list = new ArrayList();
				for (pos = 0; pos < mModulesList.Count; pos ++) {
					list.Add (mModulesList [pos]);
				}
				return list.ToArray ();
			}
		}

        /// <summary>
        /// Returns the internal list itself, so the lock only covers handing over the reference and
        /// not the caller's later use of it.
        /// </summary>
        public List<EurekaModule> GetEurekaModuleList()
        {
            lock (lockObj)
            {
                return mModulesList;
            }
        }

	    public List<EurekaFloatingModule> GetEurekaFloatingModuleList()
	    {
	        lock (lockObj)
	        {
	            return mModulesLicensesFloating;
	        }
	    }

	    public List<EurekaModule> ModulesList
        {
            get
            {
                lock (lockObj)
                {
                    return mModulesList;
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on Name. The first match wins, and null is returned when
        /// nothing matches.
        /// </summary>
        public EurekaModule GetModuleByName(string name)
        {
            lock (lockObj)
            {
                foreach(EurekaModule module in mModulesList)
                {
                    if (module.Name == name)
                    {
                        return module;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Maps the index of a memory-key module slot to its display name. Codes 0 to 28 have
        /// names, and any other code gives an empty string, which then becomes that module's name.
        /// </summary>
        private string GetModuleDescription (int moduleCode) {
            switch (moduleCode) {
                case 0:
                    return "Administration";
                case 1:
                    return "Runtime Desktop v.2";
                case 2:
                    return "Admin Desktop v.2";
                case 3:
                    return "Native DB";
                case 4:
                    return "WebService";
                case 5:
                    return "SQL DB";
                case 6:
                    return "Import/Export";
                case 7:
                    return "Active Directory";
                case 8:
                    return "WMS Framework";
                case 9:
                    return "WMS Administration";
                case 10:
                    return "WebGrid and Cartography";
                case 11:
                    return "WMS Images Store Filesystem";
                case 12:
                    return "WMS Module: ACL";
                case 13:
                    return "WMS Module: Editing";
                case 14:
                    return "WMS Module:Editing Business Logic";
                case 15:
                    return "Exchange Mail Server Module";
                case 16:
                    return "Books& Filed Module";
                case 17:
                    return "Web Portal";
                case 18:
                    return "WMS Module: Ocr";
                case 19:
                    return "WMS Module: Full Text";
                case 20:
                    return "WMS Module: Documents";
                case 21:
                    return "WMS Module: Price List";
                case 22:
                    return "WMS Module: Search";
                case 23:
                    return "WMS Module: Surveying";
                case 24:
                    return "WMS Module: Utilizzazioni";
                case 25:
                    return "WMS Module: Custom Printing";
                case 26:
                    return "SAP Connector";
                case 27:
                    return "Desktop Web Connector";
                case 28:
                    return "Desktop Lotus Notes";
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds modules from a memory key instead of a file. A nonzero result from Read is
        /// returned unchanged and leaves Loaded false. On success, modules are added to the
        /// existing list without clearing it, and 0 is returned.
        /// </summary>
        public int LoadLicense()
        {
            int modCount;
            MemoryKey mkey = new MemoryKey();
            string tmpKey = string.Empty;

            int res;
            lock (lockObj)
            {
                res = mkey.Read(ref tmpKey);

                if (res != 0)
                {
                    mLoaded = false;
                    return res;
                }
                // Skips the first two key slots. Slot modCount + 2 enables the module described by
                // code modCount, so with a 10-slot key the loop checks codes 0 to 7 against slots
                // 2 to 9.
                for (modCount = 0; modCount < mkey.mModule.Length - 2; modCount++)
                {
                    if (mkey.mModule[modCount + 2] == 1)
                    {
                        EurekaModule module;
                        // Code 2 gets two seats, and every other enabled code gets one. The expiry
                        // is set to the time of loading.
                        if (modCount == 2)
                        {
                            module = new EurekaModule(GetModuleDescription(modCount), 2, DateTime.Now);
                        }
                        else
                        {
                            module = new EurekaModule(GetModuleDescription(modCount), 1, DateTime.Now);
                        }
                        mModulesList.Add(module);
                    }
                }
                mLoaded = true;
            }
            return 0;
        }

        /// <summary>
        /// Steps run in a fixed order: master password, serial, RSA keys, load and decrypt, parse,
        /// require content, then the fingerprint check. The first step that fails sets mErrorText
        /// and returns false. Any exception, including the demo check thrown while parsing, is
        /// caught, and its message becomes the error text.
        /// </summary>
        public bool LoadLicense(string licensePath)
		{
			try
			{
			    var crypt = new EurekaCryptoLic();
			    // Without a master password the method returns false and leaves mErrorText
			    // unchanged.
			    if (!string.IsNullOrEmpty(EurekaLicenseUtility.MasterPassword))
			        crypt.SetMasterPassword(EurekaLicenseUtility.MasterPassword);
			    else
			    {
			        return false;
			    }
			    // With no serial, no decryption is tried. The dongle checks only pick a more
			    // specific message. If the dongle is present, the method still ends with the
			    // "serial required" error and returns false.
			    if (!string.IsNullOrEmpty(mSerial))
			    {
			        crypt.SetSerial(mSerial);
			    }
			    else
			    {
			        if (ServerSettings.Default.SerialType == "4Tune")
			        {
			            if (EurekaLicenseUtility.CheckDeskeyDongle() != 0)
			            {
			                mErrorText = "DESkey not found.\r\nPlease connect the device and retry.";
			                return false;
			            }
			        }
			        else if (ServerSettings.Default.SerialType == "Hardware" && !EurekaLicenseUtility.CheckSentinelDongle())
			        {
			            mErrorText = "SafeNet/Gemalto Sentinel key not found." +
			                         "\r\nPlease connect the device and retry.";
			            return false;
			        }
			        mErrorText = "Eureka ECM Serial key required for license decryption.";
			        return false;
			    }
			    crypt.SetRSAKeyStringPair(EurekaLicenseUtility.PublicKey, EurekaLicenseUtility.PrivateKey);
	            if (!crypt.LoadEncryptedLicense(licensePath))
	            {
	                mErrorText = "Eureka ECM license not found can't proceed correctly.";
	                return false;
	            }

	            var licTxt = crypt.GetPlainLicense();
			    if (string.IsNullOrEmpty(licTxt))
			    {
					mErrorText = "Supplied License file appear to by invalid.";
					return false;
				}
				DeserializeLicense(licTxt);
			    // Fails only when parsing left both the plain module list and the package list
			    // empty. Floating modules alone do not count.
			    if (mModulesList.Count == 0 && mModuleLicenses.Count == 0)
			    {
			        mErrorText = "License file appear to don't have any valid license or module.";
			        return false;
			    }
			    // Dongle-based serial types skip this check. Every other type must have a
			    // non-empty handshake in the license that exactly equals the device's hidden
			    // string.
			    if (ServerSettings.Default.SerialType != "4Tune" && ServerSettings.Default.SerialType != "Hardware")
			    {
                    // check if serial is correct
			        string carattere = EurekaLicenseUtility.GetHiddenString();
			        if (string.IsNullOrEmpty(Handshake) || string.IsNullOrEmpty(carattere))
			        {
			            mErrorText = "Required hardware fingerprint not found.";
			            return false;
			        }
			        if (Handshake != carattere)
			        {
			            mErrorText = "License is not for this device.";
			            return false;
			        }
			    }
			    mLoaded = true;
			    return true;
		    }
		    catch (Exception e) 
			{
				mErrorText = e.Message;
				Logger.Trace ("Thrown on EurekaLicense", e);
				return false;
			}
		}

	    /// <summary>
	    /// Walks the decrypted XML once, element by element, and fills the metadata fields. Each
	    /// "modules" or "floatingModule" subtree is handed to its own parser. Because the version
	    /// attribute is read when the "license" element is met, it must come before those blocks to
	    /// affect them. Setting XmlResolver to null stops the reader from resolving external
	    /// resources.
	    /// </summary>
	    private void DeserializeLicense(string content)
        { 
            // Counts "modules" blocks. Each package gets the current value as its index, and a
            // floating block reuses the index without advancing it.
            int licenseIdx = 0;
            var reader = new XmlTextReader(new MemoryStream(Encoding.UTF8.GetBytes(content)));
            reader.XmlResolver = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    var xnode = reader.Name;
                    switch (xnode)
                    {
                        case "license":
                            if (reader.MoveToAttribute("pk"))
                            {
                                mID = reader.Value;
                            }

                            if (reader.MoveToAttribute("version"))
                            {
                                var versionstring = reader.Value;
                                // A version that is not a number makes TryParse set mVersion to 0,
                                // which turns off both block parsers.
                                Int32.TryParse(versionstring, out mVersion);
                            }
                            if (reader.MoveToAttribute("lastEdit"))
                            {
                                mLastEdit = DateTime.Parse(reader.Value, en);
                            }
                            break;
                        //check if is a demo
                        case "demo":
                            if (reader.MoveToAttribute("enabled"))
                            {
                                // Any enabled value other than "true" (compared
                                // case-insensitively) throws. LoadLicense then reports the
                                // exception message. A "demo" element with no enabled attribute
                                // passes.
                                if (reader.Value.ToLower() != "true")
                                {
                                	throw new Exception("This product is not a Demo.");    
                                }
                            }
                            break;
                        //exsisting modules
                        case "modules":
                            if (mVersion >= 2)
                            {
                                // ReadOuterXml consumes the whole subtree and moves the reader
                                // past it, so its inner "module" elements never reach the outer
                                // switch.
                                ReadModuleLicense(reader.ReadOuterXml(), licenseIdx);
                                licenseIdx++;
                            }
                            break;
                        case "floatingModule":
                            if (mVersion >= 2)
                            {
                                ReadModuleFloatingLicense(reader.ReadOuterXml(), licenseIdx);
                            }
                            break;
                        case "handshake":
                            // Moves to the element's text node, so the stored value is the
                            // element's content.
                            reader.Read();
                            mHandshake = reader.Value;
                            break;
                        case "OEM":
                            reader.Read();
                            mOEM = reader.Value;
                            break;
                        case "reseller":
                            reader.Read();
                            mReseller = reader.Value;
                            break;
                        case "finalUser":
                            reader.Read();
                            mFinalUser = reader.Value;
                            break;
                        case "educational":
                            reader.MoveToAttribute("enabled");
                            var eduVal = true;
                            // A missing or non-boolean value gives false, because TryParse sets
                            // its out argument to false on failure, which overrides the true
                            // initializer.
                            bool.TryParse(reader.Value, out eduVal);
                            mEducational = eduVal;
                            break;
                        case "dealerId":
                            reader.Read();
                            mKeyDealer = reader.Value;
                            // A value that contains the platform newline is treated as absent and
                            // cleared to empty.
                            if (mKeyDealer.Contains(System.Environment.NewLine))
                            {
                                mKeyDealer = string.Empty;
                            }
                            break;
                        case "customerId":
                            reader.Read();
                            mKeyCustomer = reader.Value;
                            if (mKeyCustomer.Contains(System.Environment.NewLine))
                            {
                                mKeyCustomer = string.Empty;
                            }
                            break;
                        case "resellable":
                            reader.MoveToAttribute("enabled");
                            var resVal = true;
                            bool.TryParse(reader.Value, out resVal);
                            mResalable = resVal;
                            break;
                        case "encryptadmin":
                            var encVal = false;
                            bool.TryParse(reader.Value, out encVal);
                            encryptAdmin = encVal;
                            break;
                        //license modules
                        case "module":
                            // Only version 1 licenses list modules directly. A repeated name adds
                            // one seat and raises the maximum by one, and a new name starts with
                            // one seat.
                            if (mVersion == 1)
                            {
                                reader.MoveToAttribute("name");
                                var moduleName = reader.Value;
                                reader.MoveToAttribute("expire");
                                var moduleExpire = DateTime.Parse(reader.Value, en);
                                // A module counts when its expiry is in the future, or when its
                                // formatted year contains "2099" even if that date has passed.
                                if (moduleExpire > DateTime.Now || moduleExpire.ToString("yyyy").Contains("2099"))
                                {
                                    var found = GetModule(moduleName);
                                    if (found != null)
                                    {
                                        found.Count += 1;
                                        found.Max += 1;
                                    }
                                    else
                                    {
                                        EurekaModule newLicense = new EurekaModule(moduleName, 1, moduleExpire);
                                        mModulesList.Add(newLicense);
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            reader.Close();
        }

        /// <summary>
        /// Replaces moduleName with a saved alias when the settings hold a non-empty entry under
        /// the key mID + serial + Unix time of mLastEdit. Otherwise the name is left as it is.
        /// </summary>
        private void SetAlias(string serial, ref string moduleName)
        {
            string dictKey = this.mID + serial + EurekaLicenseUtility.UnixTime(mLastEdit);
            if (ServerSettings.Default.Aliases.ContainsKey(dictKey))
            {
                var alias = ServerSettings.Default.Aliases[dictKey];
                if (!string.IsNullOrEmpty(alias))
                {
                    moduleName = alias;
                }
            }
        }

        /// <summary>
        /// Adds textToWrite as one line, creating the file on first use. Each call adds one more
        /// line.
        /// </summary>
        private void WriteLicenseFile(string textToWrite, string licPath)
	    {
	        if (!File.Exists(licPath))
	        {
	            // Create a file to write to.
	            using (StreamWriter sw = File.CreateText(licPath))
	            {
	                sw.WriteLine(textToWrite);
	            }
	        }
	        else
	        {
	            using (StreamWriter sw = File.AppendText(licPath))
	            {
	                sw.WriteLine(textToWrite);
	            }
	        }
	    }

        /// <summary>
        /// Parses one "modules" subtree into a package with its modules and adds it to
        /// mModuleLicenses. A package whose own expiry has passed (and whose year does not contain
        /// "2099") is dropped whole by the early return.
        /// </summary>
        private void ReadModuleLicense(string xml, int idx)
        {
            List<EurekaModule> modules = new List<EurekaModule>();
            var reader = new XmlTextReader(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
            reader.XmlResolver = null;
            string licenseInfo = string.Empty;
            string licenseOem = string.Empty;
            string licenseAlias = string.Empty;
            string licenseDate = string.Empty;
            // Stays at the time of parsing when the block has no expire attribute, so such a
            // package passes the expiry check.
            DateTime expDate = DateTime.Now;
            DateTime licenseMaint = DateTime.Now;
            while (reader.Read())
            {
                //element
                if (reader.NodeType == XmlNodeType.Element)
                {
                    //read module
                    switch (reader.Name)
                    {
                        case "modules":
                            if (reader.MoveToAttribute("name"))
                            {
                                licenseInfo = reader.Value;
                            }
                            if (reader.MoveToAttribute("oem"))
                            {
                                licenseOem = reader.Value;
                            }
                            if (reader.MoveToAttribute("expire"))
                            {
                                expDate = DateTime.Parse(reader.Value, en);
                            }
                            if (reader.MoveToAttribute("maintExpire"))
                            {
                                licenseMaint = DateTime.Parse(reader.Value, en);
                            }
                            // An alias adds a pseudo-module named "FloatingLicense;" plus the
                            // alias and extends the package name. For example, name "Base" with
                            // alias "Office" becomes "Base;Office". It uses the expiry read just
                            // above.
                            if (reader.MoveToAttribute("alias"))
                            {
                                licenseAlias = reader.Value;
                                modules.Add(new EurekaModule("FloatingLicense;" + licenseAlias, 1, expDate));
                                licenseInfo = licenseInfo + ";" + licenseAlias;
                            }

                            if (reader.MoveToAttribute("licDate"))
                            {
                                licenseDate = reader.Value;
                            }
                            // This continue resumes the while loop, so a package that is still
                            // valid keeps being read. Otherwise the method returns before adding
                            // anything.
                            if (expDate.ToString("yyyy").Contains("2099") || expDate >= DateTime.Now) continue;
                            return;
                        case "module":
                            reader.MoveToAttribute("name");
                            var vModuleName = reader.Value;
                            reader.MoveToAttribute("expire");
                            DateTime vModuleExpire = DateTime.Parse(reader.Value, en);
                            // Every inner module is kept. Expired ones get a count of 0, so
                            // GetAvailableLicenseModules leaves them out but the package still
                            // lists them.
                            if (vModuleExpire > DateTime.Now || vModuleExpire.ToString("yyyy").Contains("2099"))
                            {
                                modules.Add(new EurekaModule(vModuleName, 1, vModuleExpire));
                            }
                            else
                            {
                                modules.Add(new EurekaModule(vModuleName, 0, vModuleExpire));
                            }
                            break;
                    }
                }
            }

            int moduleId;
            // An oem value that is missing or not a number becomes 0.
            if(!Int32.TryParse(licenseOem, out moduleId))
            {
                moduleId = 0;
            }
            // A saved alias replaces the whole name, including any ";alias" suffix added above.
            SetAlias(idx.ToString(), ref licenseInfo);
            EurekaModuleLicense moduleListLicense = new EurekaModuleLicense(idx, moduleId, licenseInfo, 
                expDate, licenseMaint, licenseAlias, licenseDate, modules);
            mModuleLicenses.Add(moduleListLicense);
        }

        /// <summary>
        /// Makes one floating entry per "module" element in the block, and all of them share idx.
        /// An expired module is still added, with Available false, unless its year contains "2099".
        /// </summary>
        private void ReadModuleFloatingLicense(string xml, int idx)
        {
            var reader = new XmlTextReader(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
            reader.XmlResolver = null;
            DateTime LicensedDate = DateTime.Now;
            DateTime LicensedDocumentsMaxDateCheckOut = DateTime.Now;
            bool available = true;
            string moduleName = string.Empty;
            // The oem and maintenance values are not reset between modules, so a module without
            // those attributes keeps the previous module's values.
            string moduleOem = string.Empty;
            available = true;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    string xnode = reader.Name;
                    if (xnode == "module")
                    {
                        //get module name
                        reader.MoveToAttribute("name");
                        moduleName = reader.Value;
                        if (reader.MoveToAttribute("oem"))
                        {
                            moduleOem = reader.Value;
                        }
                        //get expire date of module

                        reader.MoveToAttribute("expire");
                        LicensedDate = DateTime.Parse(reader.Value, en);
                        if (LicensedDate > DateTime.Now || LicensedDate.ToString("yyyy").Contains("2099"))
                        {
                            available = true;
                        }
                        else
                        {
                            available = false;
                        }
                        if (reader.MoveToAttribute("maintExpire"))
                        {
                            LicensedDocumentsMaxDateCheckOut = DateTime.Parse(reader.Value, en);
                        }

                        int licOemId;
                        if (!Int32.TryParse(moduleOem, out licOemId))
                        {
                            licOemId = 0;
                        }
                        var packageIDX = new EurekaFloatingModule(idx, licOemId, moduleName,
                            LicensedDate, LicensedDocumentsMaxDateCheckOut, available);
                        mModulesLicensesFloating.Add(packageIDX);
                    }
                }
            }
        }

        /// <summary>
        /// Checks out the first available floating module with this exact name. The caller gets a
        /// new copy, and the stored entry is marked unavailable. If some entry has the name but
        /// none is free, the result is -1 and modlic is null. If no entry has the name, the result
        /// is -2.
        /// </summary>
        public int RequireFloatingModule(string name, ref EurekaFloatingModule modlic)
		{
            lock (lockObj)
			{
			    bool found = false;
			    foreach (var pm in mModulesLicensesFloating)
                {
                    if (pm.Name == name)
                    {
                        found = true;
                        if (pm.Available)
                        {
                            modlic = new EurekaFloatingModule(pm.ID, pm.IDX, pm.Name, pm.Expiration, pm.Maintenance, pm.Available);
                            pm.Available = false;
                            return 0;
                        }
                    }
                }
                modlic = null;
                if (found)
                    return -1;
                return -2;
			}
		}

        /// <summary>
        /// Lookup used inside the seat methods. It matches the same way as GetModuleByName.
        /// </summary>
        private EurekaModule GetModule(string name)
        {
            lock (lockObj)
            {
                for (int pos = 0; pos < mModulesList.Count; pos++)
                {
                    EurekaModule module = mModulesList[pos];
                    if (module.Name == name)
                    {
                        return module;
                    }
                }
            }
            return null;
        }

        //requestModule
        public int RequireModule(string name)
        {
            // Stays -2 when no module has that name, after leading and trailing spaces are
            // trimmed.
            int error = -2;
            lock (lockObj)
            {
                EurekaModule module = GetModule(name.Trim());
                if (module != null)
                {
                    // Count 0 means every seat is taken, so the result is -1 and nothing changes.
                    if (module.Count > 0)
                    {
                        module.Count -= 1;
                        error = 0;
                    }
                    else
                    {
                        error = -1;
                    }
                }
            }
            return error;
        }

        // release 
		public int ReleaseModule (string name)
		{
			// Adds a seat back for the named module. The result is -2 only when the name is
			// unknown.
			int error = -2;
			lock (lockObj) {
                EurekaModule module = GetModule(name);
                if (module != null)
                {
                    module.Count += 1;
                    error = 0;
                }
			}
			return error;
		}

        //request licensePackage
        public int RequireModuleLicense(string name, ref EurekaModuleLicense modlic)
        {
            // Works like RequireFloatingModule, but over packages. The copy carries the same
            // Modules collection, and the stored package becomes unavailable until it is released
            // by ID.
            lock (lockObj)
            {
                bool found = false;
                foreach (var pm in mModuleLicenses)
                {
                    if (pm.Name == name)
                    {
                        found = true;
                        if (pm.Available)
                        {
                            modlic = new EurekaModuleLicense(pm.ID, pm.IDX, pm.Name, pm.Expiration,
                                pm.Maintenance, pm.ProjectId, pm.Guid, pm.Modules);
                            pm.Available = false;
                            return 0;
                        }
                    }
                }
                modlic = null;
                if (found)
                    return -1;
                return -2;
            }
        }

        // release package
        public int ReleaseModuleLicense(string id)
        {
            // Only a package whose ID text matches and that is currently checked out is affected.
            // Everything else leaves the result at -2.
            int error = -2;
            lock (lockObj)
            {
                foreach(var pm in mModuleLicenses)
                {
                    if (pm.ID.ToString() == id && !pm.Available)
                    {
                        // While the manager is locked, the release clears the user but keeps the
                        // package unavailable.
                        pm.Available = !mLocked;
                        pm.UserName = string.Empty;
                        error = 0;
                        break;
                    }
                }
            }
            return error;
        }

        // release modulIDX
        public int ReleaseFloatingModule(string id)
        {
            // Matches floating entries by IDX text and frees the first checked-out match. The
            // result is 0 either way.
            int error = 0;
            lock (lockObj)
            {
                foreach (var pm in mModulesLicensesFloating)
                {
                    if (pm.IDX.ToString() == id && !pm.Available)
                    {
                        pm.Available = !mLocked;
                        pm.UserName = string.Empty;
                        error = 0;
                        break;
                    }
                }
            }
            return error;
        }

        /// <summary>
        /// Saves the new name under the alias key in the settings and applies it to the package at
        /// position idx right away. An idx outside the list makes the List indexer throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void ChangeLicenseName(int idx, string name)
        {
            lock (lockObj)
            { 
                //create if not exist a dictioary item
                string dictKey = mID + mModuleLicenses[idx].ID + EurekaLicenseUtility.UnixTime(mLastEdit);
                // The entry is added first, so the indexer assignment that follows always targets
                // an existing key.
                if (!ServerSettings.Default.Aliases.ContainsKey(dictKey))
                {
                    ServerSettings.Default.Aliases.Add(dictKey, string.Empty);
                }
                ServerSettings.Default.Aliases[dictKey] = name;
                ServerSettings.Default.Save();
                mModuleLicenses[idx].Name = name;
            }
        }

        //lock licence
        public void LockAllLicenses()
        {
            // Only packages are marked unavailable. Plain modules and floating modules keep their
            // state, and the flag stops later package releases from freeing seats.
            mLocked = true;
            foreach (var pm in mModuleLicenses)
            {
                pm.Available = false;
            }
        }

        //unlock licence
        public void UnlockAllLicenses()
        {
            // Makes every package available again, including ones that are still checked out.
            mLocked = false;
            foreach (var pm in mModuleLicenses)
            {
                pm.Available = true;
            }
        }

        #region "Properties"

        public bool Loaded
	    {
	        get { return mLoaded; }
	    }

        /// <summary>
        /// Unlike LockAllLicenses and UnlockAllLicenses, setting this only changes the flag and
        /// leaves every package's Available state as it is.
        /// </summary>
        public bool Locked
        {
            get { return mLocked; }
            set { mLocked = value; }
        }

        public string Serial
        {
            get { return mSerial; }
            set { mSerial = value; }
        }

        public string Handshake
	    {
	        get { return mHandshake; }
	        set { mHandshake = value;}
	    }

        public string ID
        {
            get { return mID; }
            set { mID = value;}
        }

        public int Version
        {
            get { return mVersion; }
            set { mVersion = value; }
        }

        /// <summary>
        /// The setter replaces the list that every package lookup and check-out uses.
        /// </summary>
        public List<EurekaModuleLicense> ModuleLicenses
        {
            get { return mModuleLicenses; }
            set { mModuleLicenses = value; }
        }

        public DateTime LastEdit
        {
            get { return mLastEdit; }
            set { mLastEdit = value; }
        }

        public string OEM{
			get { return mOEM; }
			set { mOEM = value; }
		}

		public bool Resalable{
			get { return mResalable; }
			set { mResalable = value; }
		}

        public bool Educational
        {
            get { return mEducational; }
            set { mEducational = value; }
        }

        public string Reseller
        {
            get { return mReseller; }
            set { mReseller = value; }
        }

        public string FinalUser
        {
            get { return mFinalUser; }
            set { mFinalUser = value; }
        }

        public string KeyDealer
        {
            get { return mKeyDealer; }
            set { mKeyDealer = value; }
        }

        public string KeyCustomer
        {
            get { return mKeyCustomer; }
            set { mKeyCustomer = value; }
        }

        public bool EncryptAdmin
        {
            get { return encryptAdmin; }
            set { encryptAdmin = value; }
        }

	    #endregion

	}

	/// <summary>
	/// Turns numeric license error codes into user-facing messages. Any code not listed gives
	/// "Unknown error!".
	/// </summary>
	public class EurekaLicenseErrorMessage
	{
        public EurekaLicenseErrorMessage()
        {

        }

        /// <summary>
        /// Static lookup with no state. Codes 3, 6, 7 and anything above 20 fall to the default
        /// message.
        /// </summary>
        public static string GetErrorMessage(int ErrorCode)
        {
            switch (ErrorCode)
            {
                case 20:
                    return "The max number of module has been reached!";
                case 19:
                    return "Invalid module or license!";
                case 1:
                    return "The max number of license has been reached!";
                case 2:
                    return "License Expired!";
                case 4:
                    return "Handshake between Server and PC license dosen't match";
                case 5:
                    return "The CRC calculated server-side of the license read dosen't match with the one on the machine, license is corrupted!";
                case 10:
                    return "No error no operation to do!";
                case 11:
                    return "License already present!";
                case 14:
                    return "License server in timeout!";
                case 13:
                    return "Module index out of bound!";
                case 15:
                    return "Module time out!";
                case 16:
                    return "Error while decrypting the package!";
                case 17:
                    return "License not found";
                case 18:
                    return "Error while reading the license!";
                case 8:
                    return "Dispose response!";
                case 9:
                    return "Login failed!";
                case 12:
                    return "You are not authorized to perform this action.";
                default:
                    return "Unknown error!";
            }
        }
	}
}
