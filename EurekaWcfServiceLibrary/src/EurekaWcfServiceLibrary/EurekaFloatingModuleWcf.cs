/*
 * Carries one floating module's id, name, expiration and maintenance dates and availability flag
 * as a serializable data contract. EurekaServiceStatus builds these from the license library. It
 * turns the numeric ID into a string Id and copies Available after construction.
 */
using System;
using System.Runtime.Serialization;

namespace EurekaWcfServiceLibrary
{
    [DataContract]
    public class EurekaFloatingModuleWcf
    {
        private string mId;
        private string mName;
        private DateTime mExpiration;
        private DateTime mMaintenance;
        private bool mAvailable;

        public EurekaFloatingModuleWcf (string id, string n, DateTime exp, DateTime mnt)
        {
            Id = id;
            Name = n;
            Expiration = exp;
            Maintenance = mnt;
            // New instances start available. Callers that know the real flag overwrite it right
            // after construction, as EurekaServiceStatus does.
            Available = true;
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
        public bool Available
        {
            get { return mAvailable; }
            set { mAvailable = value; }
        }

    }
}
