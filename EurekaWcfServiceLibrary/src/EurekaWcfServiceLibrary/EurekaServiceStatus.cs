/*
 * Exposes one shared snapshot of the license server's state for serialization: the version, the
 * current time, the registered clients, and the module, license and floating module lists. Clients
 * are kept in an in-memory list that changes through AddClient and RemoveClient. Modules,
 * ModuleLicenses and FloatingModules are rebuilt from the license library's singleton on every
 * read, so each serialized copy reflects the library at that moment. The constructor is private,
 * so callers reach the object only through Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace EurekaWcfServiceLibrary
{
    [DataContract]
    public class EurekaServiceStatus
    {
        private static EurekaServiceStatus mEurekaServiceStatus;
        private object mLock;
        private List<EurekaClientWcf> mClients;
        /// <summary>
        /// Reference to the license library's singleton, which every computed property below reads.
        /// </summary>
        private EurekaLicenseLibrary.EurekaLicense mLicense = EurekaLicenseLibrary.EurekaLicense.Instance;

        private EurekaServiceStatus ()
        {
            mLock = new object();
            Clients = new List<EurekaClientWcf>();
        }

        [DataMember]
        public int Version
        {
            get { return mLicense.Version; }
            // The setter is empty, so values assigned here, including during deserialization, have
            // no effect. The getter always reads the library.
            set { }
        }

        [DataMember]
        public DateTime UpdateTime
        {
            // Evaluated on each read, so a serialized status carries the local time at which it
            // was written, not the time the object was created.
            get { return DateTime.Now; }
            set { }
        }

        [DataMember]
        public List<EurekaClientWcf> Clients
        {
            get { return mClients; }
            private set { mClients = value; }
        }

        [DataMember]
        public List<EurekaModuleWcf> Modules
        {
            get 
            {
                List<EurekaModuleWcf> ret = new List<EurekaModuleWcf>();
                List < EurekaLicenseLibrary.EurekaModule > mods = mLicense.GetEurekaModuleList();
                foreach (EurekaLicenseLibrary.EurekaModule mod in mods)
                {
                    ret.Add(new EurekaModuleWcf(mod.Name, mod.Count, mod.Max, mod.Expiration));
                }
                return ret; 
            }
        }

        [DataMember]
        public List<EurekaModuleLicenseWcf> ModuleLicenses
        {
            get
            {
                List<EurekaModuleLicenseWcf> ret = new List<EurekaModuleLicenseWcf>();
                EurekaModuleLicenseWcf w;
                foreach ( EurekaLicenseLibrary.EurekaModuleLicense lic in mLicense.ModuleLicenses )
                {
                    w = new EurekaModuleLicenseWcf ( lic.IDX.ToString(), lic.Name, lic.Expiration, lic.Maintenance, lic.ProjectId, lic.Guid );
                    w.Available = lic.Available;
                    foreach ( EurekaLicenseLibrary.EurekaModule mod in lic.Modules )
                    {
                        // Max is fixed at 1 for modules listed under a license. The top-level
                        // Modules list instead copies the library's Max.
                        w.Modules.Add( new EurekaModuleWcf ( mod.Name, mod.Count, 1, mod.Expiration ) );
                    }
                    ret.Add ( w );
                }
                return ret;
            }
        }

        [DataMember]
        public List<EurekaFloatingModuleWcf> FloatingModules
        {
            get
            {
                List<EurekaFloatingModuleWcf> ret = new List<EurekaFloatingModuleWcf>();
                List<EurekaLicenseLibrary.EurekaFloatingModule> mods = mLicense.GetEurekaFloatingModuleList();
                EurekaFloatingModuleWcf f;
                foreach (EurekaLicenseLibrary.EurekaFloatingModule mod in mods)
                {
                    f = new EurekaFloatingModuleWcf(mod.ID.ToString(), mod.Name, mod.Expiration, mod.Maintenance);
                    f.Available = mod.Available;
                    ret.Add(f);
                }
                return ret;
            }
        }

        public static EurekaServiceStatus Instance
        {
            get
            {
                // Created on the first access; every later call returns that same object.
                if (mEurekaServiceStatus == null)
                {
                    mEurekaServiceStatus = new EurekaServiceStatus();
                }
                return mEurekaServiceStatus;
            }
        }

        public void AddClient(EurekaClientWcf c)
        {
            Clients.Add(c);
        }

        public void RemoveClient(EurekaClientWcf c)
        {
            // EurekaClientWcf does not override Equals, so Remove takes out the first entry that
            // is this same object. A different object with an equal Name stays in the list.
            Clients.Remove(c);
        }

        public EurekaClientWcf GetClient(string c)
        {
            return null;
        }
    }
}
