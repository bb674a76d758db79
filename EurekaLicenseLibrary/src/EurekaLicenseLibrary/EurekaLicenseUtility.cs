/*
 * Collects an identifier for the current machine and reads license handshake data kept on disk.
 * The identifier can come from a WMI hard disk serial, the saved network address, a Deskey dongle
 * or a Sentinel dongle. GetSerial picks the source from ServerSettings.Default.SerialType.
 * GetHandshakeFromFile passes that serial, the embedded key pair and the master password to
 * EurekaCryptoLic to decrypt a license file, then returns the text of its "hidden" element. The
 * handshake getters re-read HiddenFile on every call: line one holds the handshake string, line
 * two Base64-encrypted hidden text, and line three a sequence value.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Xml;

using dktools;

namespace EurekaLicenseLibrary
{
    public class EurekaLicenseUtility
    {
        /// <summary>
        /// XML RSA key strings, exposed through PublicKey and PrivateKey and handed together to
        /// SetRSAKeyStringPair in GetHandshakeFromFile.
        /// </summary>
        static string PK = "<RSAKeyValue><Modulus>palgX+HYl2Eu1BTVR89tDv8vBP44D9DNjAe+7oEyQ7ANBPmgwM1Ptpi4VeKR+Yrta/EttVm//M8hgiemZBQli01rxical538gUEumHPOvIfZGuETQId6LTPbGQKRh+QgzEwMFzATM88AA5P4GdNmyEIHWz4BeLmKxAZ4v3Gux8hk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        static string SK = "<RSAKeyValue><Modulus>palgX+HYl2Eu1BTVR89tDv8vBP44D9DNjAe+7oEyQ7ANBPmgwM1Ptpi4VeKR+Yrta/EttVm//M8hgiemZBQli01rxical538gUEumHPOvIfZGuETQId6LTPbGQKRh+QgzEwMFzATM88AA5P4GdNmyEIHWz4BeLmKxAZ4v3Gux8hk=</Modulus><Exponent>AQAB</Exponent><P>1mMVkQ1DlJIENnM2P5PULtEh/0i5Dpg/HerlWAr/aRsHFv1w6NmgLpdfbRYZreWlkxNy2xs3TOrzITD+Cuu0GQ==</P><Q>2EZQb5rkxljrfO+lNb84SAMmG3JBI+rRugIB/nopPQ/HBkeSlmwBdx8QfAH59hdtby0OMJRojeypTPUyvkJPUw==</Q><DP>xx4mcerjeHADpLYHOm87FrHhN84RfsPhWY8q8AibYht1d10yFgWQXTs4PTfRvNLNySrYF+hujlP3yb0RkRiUWQ==</DP><DQ>BoPUdJmohjNsKFLxba8Dk4//lxEtcjtCj7J9r89ayjH/jUYz2FoFrZNf2TXKI2IBHhW9IqSj+v1lLMyk7wc5aw==</DQ><InverseQ>vNh4DcIX5OiqLiA5PJmjsKxYek4bcBcvrqCVsbqS9Ba10UGXDiFaIwcCQj5eVzg7BeCRJpv6r1L1gKFPnL5PfA==</InverseQ><D>4H/OTdwlOHGyiJOCO7NHxmNprMkC7Wl/ObjKexEgS5P7HU7t/M41qq6fkpLgUXH4KP3x9M165x5NvH7ECDUz55h+7/e7vHJd7vz2FpOlOTpUmwExgbg1R9NxoDSxl1g6iuRRZLXvfKwyE2OG2lz+gY3Tvmz7PPtYcMCUmCyRELE=</D></RSAKeyValue>";
        /// <summary>
        /// Master password passed to EurekaCryptoLic both for license loading and in
        /// DecryptPassword.
        /// </summary>
        static string MP = "AdhoCP05";
        /// <summary>
        /// Same text as the literal that requestPassword returns on a match.
        /// </summary>
        public const string KEY_NONTEMP_ANSWER = "None";
        static string _cmnFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        static string _sipParentFolder = Path.Combine(_cmnFolder, "EurekaSip");
        /// <summary>
        /// Lives under EurekaSip, while HiddenFile uses the separate EurekaCBR folder; only
        /// requestPassword reads it.
        /// </summary>
        static string _idFile = Path.Combine(_sipParentFolder, "id.txt");

        public static string PublicKey
        {
            get { return PK; }
        }
        public static string PrivateKey
        {
            get { return SK; }
        }
        public static string MasterPassword
        {
            get { return MP; }
        }

        public static string GetNetworkAddress()
        {
            return (ServerSettings.Default.Address);
        }
        /// <summary>
        /// A Read status of 0 is treated as success; any other status yields an empty serial, which
        /// makes GetHandshakeFromFile return empty when SerialType is "dk".
        /// </summary>
        public static string GetDeskeySerial()
        {
            dktools.MemoryKey mkey = new dktools.MemoryKey();
            string schema = string.Empty;
            int retval = mkey.Read(ref schema);
            if (retval == 0)
            {
                return (mkey.mSerialKey.ToString());
            }
            return (string.Empty);
        }
        /// <summary>
        /// Returns the raw Read status; the overload below treats 0 as a readable dongle.
        /// </summary>
        public static int CheckDeskeyDongle()
        {
            dktools.MemoryKey mkey = new dktools.MemoryKey();
            string schema = string.Empty;
            int retval = mkey.Read(ref schema);
            return (retval);
        }
        /// <summary>
        /// False when the dongle cannot be read or when its serial differs from the argument by
        /// ordinal, case-sensitive comparison.
        /// </summary>
        public static bool CheckDeskeyDongle(string serial)
        {
            dktools.MemoryKey mkey = new dktools.MemoryKey();
            string schema = string.Empty;
            int retval = mkey.Read(ref schema);
            if (retval != 0) return (false);

            if (mkey.mSerialKey.ToString() != serial) return (false);

            return (true);
        }
        public static string GetSentinelSerial()
        {
            dktools.SentinelKey skey = new dktools.SentinelKey();
            return (skey.GetSerial());
        }
        public static bool CheckSentinelDongle()
        {
            dktools.SentinelKey skey = new dktools.SentinelKey();

            if (string.IsNullOrWhiteSpace(skey.GetSerial())) return (false);

            return (true);
        }
        /// <summary>
        /// A blank dongle serial is rejected before comparing, so an empty argument never matches a
        /// missing dongle.
        /// </summary>
        public static bool CheckSentinelDongle(string serial)
        {
            dktools.SentinelKey skey = new dktools.SentinelKey();

            if (string.IsNullOrWhiteSpace(skey.GetSerial())) return (false);
            if (serial != skey.GetSerial()) return (false);

            return (true);
        }
        /// <summary>
        /// Only considers media whose MediaType is "SSD" or whose SerialNumber is "NONE"; all other
        /// entries are skipped, and the result is empty when nothing qualifies.
        /// </summary>
        public static string GetHardDiskSerialNumber()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_PhysicalMedia");

            string volumeSerial = string.Empty;
            bool found;
            foreach (ManagementObject wmi_HD in searcher.Get())
            {
                found = false;
                if (wmi_HD["MediaType"] != null && wmi_HD["MediaType"].ToString() == "SSD")
                {
                    found = true;
                }
                else if (wmi_HD["SerialNumber"] != null && wmi_HD["SerialNumber"].ToString() == "NONE")
                {
                    found = true;
                }

                if (!found) continue;

                if (wmi_HD["SerialNumber"] != null)
                {
                    try
                    {
                        volumeSerial = wmi_HD["SerialNumber"].ToString();
                        // Trace: "0x0000000000000000123" loses "0x", then the 16-zero run, leaving
                        // "123", which parses as decimal 123 and is formatted as hex "7b".
                        volumeSerial = volumeSerial.Replace("0x", string.Empty);
                        volumeSerial = volumeSerial.Replace("0000000000000000", string.Empty);
                        volumeSerial = long.Parse(volumeSerial).ToString("x");
                        // The first qualifying entry with a serial ends the scan, whether it
                        // parsed or not.
                        break;
                    }
                    catch (Exception e) 
                    {
                        Logger.Trace("GetHardDiskSerialNumber", e);
                        // A parse failure yields an empty serial; no later entry is tried.
                        volumeSerial = string.Empty;
                        break;
                    }
                }
            }

            return (volumeSerial);
        }
        /// <summary>
        /// Returns the property from the first logical disk, in WMI enumeration order, where it is
        /// non-null, or empty when none has it.
        /// </summary>
        public static string GetVolumeProperty(string property)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_LogicalDisk");

            foreach (ManagementObject wmi_HD in searcher.Get())
            {
                if (wmi_HD[property] != null)
                {
                    return (wmi_HD[property].ToString());
                }
            }

            return (string.Empty);
        }
        public static string GetHiddenString()
        {
            string prodFolder = HiddenFile;
            if (File.Exists(prodFolder))
            {
                string valuer = File.ReadAllText(prodFolder, Encoding.UTF8);
                
                // Splitting on '\n' alone keeps any '\r' at the end of earlier lines.
                string[] values = valuer.Split('\n');
                if (values.Length > 1)
                {
                    return (CryptoUtility.DecryptB64(values[1]));
                }
            }
            return (string.Empty);
        }
        public static string GetHandshakeString()
        {
            string prodFolder = HiddenFile;
            if (File.Exists(prodFolder))
            {
                string valuer = File.ReadAllText(prodFolder, Encoding.UTF8);
                string[] values = valuer.Split('\n');
                if (values.Length > 0)
                {
                    return (values[0]);
                }
            }

            return (string.Empty);
        }
        public static string GetHandshakeCode()
        {
            return (CryptoUtility.ExtractHandshakeCode(GetHandshakeString()));
        }
        public static string GetHandshakeDatetime()
        {
            return (CryptoUtility.ExtractHandshakeDatetime(GetHandshakeString()));
        }
        /// <summary>
        /// Returns the third line trimmed of spaces and '\n', or "NONE" when the file is missing or
        /// has fewer than three lines.
        /// </summary>
        public static string GetHandshakeSequence()
        { 
            string prodFolder = HiddenFile;
            if (File.Exists(prodFolder))
            {
                string valuer = File.ReadAllText(prodFolder, Encoding.UTF8);
                string[] values = valuer.Split('\n');
                if (values.Length >= 3)
                {
                    return (values[2].Trim(new char[] {'\n', ' '}));
                }
                return ("NONE");
            }

            return ("NONE");
        }
        /// <summary>
        /// Each setup step (master password, then serial, then key pair) must succeed before the
        /// license is loaded; any failure returns empty. GetSerial runs twice here, querying the
        /// hardware or WMI each time.
        /// </summary>
        public static string GetHandshakeFromFile(string file)
        {
            if (!File.Exists(file)) return (string.Empty);
                
            dktools.EurekaCryptoLic mEcryptLic = new dktools.EurekaCryptoLic();
            if (!string.IsNullOrEmpty(MP))
            {
                mEcryptLic.SetMasterPassword(MP);
            }
            else { return (string.Empty); }

            if (!string.IsNullOrEmpty(GetSerial()))
            {
                mEcryptLic.SetSerial(GetSerial());
            }
            else { return (string.Empty); }
            mEcryptLic.SetRSAKeyStringPair(PK, SK);

            if (!mEcryptLic.LoadEncryptedLicense(file)) return (string.Empty);

            string lic = mEcryptLic.GetPlainLicense();
            if (string.IsNullOrEmpty(lic)) return (string.Empty);

            string header = ExtractHiddenFromLicense(lic, "hidden");

            return (header);
            
        }

        /// <summary>
        /// An unknown or unset SerialType falls back to the hard disk serial.
        /// </summary>
        public static string GetSerial()
        { 
            switch (ServerSettings.Default.SerialType)
            {
                case "hd": return (GetHardDiskSerialNumber());
                case "nw": return (GetNetworkAddress());
                case "dk": return (GetDeskeySerial());
                case "sn": return (GetSentinelSerial()); 
            }
            return (GetHardDiskSerialNumber());
        }
        /// <summary>
        /// Scans the whole document; on each start tag named node it steps to the next node and
        /// takes its Value. That is the text for &lt;hidden&gt;abc&lt;/hidden&gt;, or empty if a
        /// child element or end tag follows. The last match wins.
        /// </summary>
        static string ExtractHiddenFromLicense(string txt, string node)
        {
            string header = string.Empty;
            Byte[] byteArray = Encoding.UTF8.GetBytes(txt);
            Stream stream = new MemoryStream(byteArray);
            XmlTextReader xmlreader = new XmlTextReader(stream);
            // A null resolver keeps the reader from fetching external DTDs or entities.
            xmlreader.XmlResolver = null;
            while (xmlreader.Read())
            {
                if ((xmlreader.NodeType == XmlNodeType.Element) && (xmlreader.Name == node))
                {
                    xmlreader.Read();
                    header = xmlreader.Value;
                }
            }
            xmlreader.Close();
            return (header);
        }
        /// <summary>
        /// Recomputed on each access and, unlike Logger's paths, does not create the folder.
        /// </summary>
        public static string HiddenFile
        {
            get
            {
                string parentFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                string prodFolder = Path.Combine(parentFolder, "EurekaCBR");
                prodFolder = Path.Combine(prodFolder, "data.txt");
                return prodFolder;
            }
        }
        /// <summary>
        /// Whole seconds since 1970-01-01 UTC, truncated toward zero; e.g. 1970-01-02 00:00 UTC
        /// gives 86400. Unspecified or local inputs are converted from local time first.
        /// </summary>
        public static Int64 UnixTime(DateTime date)
        {
            return (Int64)(date.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
        }

        /// <summary>
        /// Expects id.txt lines of the form guid=value. A line whose key equals guid and whose
        /// second field is non-empty yields "None"; "abc=" is skipped. A missing file, an empty
        /// file or no match all give an empty string.
        /// </summary>
        public static string requestPassword(string guid)
        { 
            if (File.Exists(_idFile))
            {
                string[] valuer = File.ReadAllLines(_idFile);

                if (valuer.Length == 0) return (string.Empty);

                for (int i = 0; i < valuer.Length; i++)
                {
                    string value = valuer[i];
                    string[] values = value.Split('=');

                    if ((values[0] == guid) && (values[1] != string.Empty))
                    {
                        return ("None");
                    }
                }
            }

            return (string.Empty);
        }
        public static string DecryptPassword(string password)
        {
            dktools.EurekaCryptoLic mEcryptLic = new dktools.EurekaCryptoLic();

            string plain = mEcryptLic.GetDecryptedPassword(password, MP);

            return (plain);
        }
    }
}
