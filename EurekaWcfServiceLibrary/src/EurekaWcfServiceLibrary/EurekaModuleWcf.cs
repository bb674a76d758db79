/*
 * Describes one module as a serializable data contract: its name, a count, a maximum and an
 * expiration date. EurekaServiceStatus builds these from library modules. They also sit in client
 * and license module lists, where EurekaClientWcf.RemoveModule finds them by Name.
 */
using System;
using System.Runtime.Serialization;

namespace EurekaWcfServiceLibrary
{
    [DataContract]
    public class EurekaModuleWcf
    {
        private string mName;
        private int mCount;
        private int mMax;
        private DateTime mExpiration;

        public EurekaModuleWcf(string n, int c, int m, DateTime exp)
        {
            Name = n;
            Count = c;
            Expiration = exp;
            Max = m;
        }

        [DataMember]
        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }

        [DataMember]
        public int Count
        {
            get { return mCount; }
            set { mCount = value; }
        }

        [DataMember]
        public int Max
        {
            get { return mMax; }
            set { mMax = value; }
        }

        [DataMember]
        public DateTime Expiration
        {
            get { return mExpiration; }
            set { mExpiration = value; }
        }
    }
}
