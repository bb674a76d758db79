/*
 * Holds one module license as a serializable data contract: its id, name, expiration and
 * maintenance dates, project id, guid, availability and the modules it grants.
 * EurekaServiceStatus.ModuleLicenses builds one for each library license. It then sets Available
 * and appends to Modules, and every entry it appends carries Max 1.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EurekaWcfServiceLibrary
{
    [DataContract]
    public class EurekaModuleLicenseWcf
    {
        private string mId;
        private string mName;
        private DateTime mExpiration;
        private DateTime mMaintenance;
        private string mProjectId;
        private string mGuid;
        private bool mAvailable;
        private List<EurekaModuleWcf> mModules;

        /// <summary>
        /// Id arrives already as text; for example, a library index of 3 becomes "3". The Modules
        /// list starts empty so entries can be added right after construction.
        /// </summary>
        public EurekaModuleLicenseWcf(string id, string n, DateTime exp, DateTime mnt, string prj, string guid)
        {
            Id = id;
            Name = n;
            Expiration = exp;
            Maintenance = mnt;
            ProjectId = prj;
            Guid = guid;
            // Stays true until the caller copies the library's real flag.
            Available = true;
            Modules = new List<EurekaModuleWcf>();
        }

        [DataMember]
        public string Id
        {
            get { return mId; }
            set { mId = value; }
        }

        [DataMember]
        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }

        [DataMember]
        public DateTime Expiration
        {
            get { return mExpiration; }
            set { mExpiration = value; }
        }

        [DataMember]
        public DateTime Maintenance
        {
            get { return mMaintenance; }
            set { mMaintenance = value; }
        }

        [DataMember]
        public string ProjectId
        {
            get { return mProjectId; }
            set { mProjectId = value; }
        }

        [DataMember]
        public string Guid
        {
            get { return mGuid; }
            set { mGuid = value; }
        }

        [DataMember]
        public bool Available
        {
            get { return mAvailable; }
            set { mAvailable = value; }
        }

        [DataMember]
        public List<EurekaModuleWcf> Modules
        {
            get { return mModules; }
            set { mModules = value; }
        }

    }
}
