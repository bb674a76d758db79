/*
 * Describes one licensed module: a name, a usage count, a maximum and an expiration. The
 * constructor seeds Count and Max from the same value; both stay independently settable, so Max
 * can keep the starting allotment while Count changes.
 */
using System;

namespace EurekaLicenseLibrary
{
    public class EurekaModule
    {
        public const string CONN = "EUREKA_BASE";
        public const string BASE = "EUREKA_PRO";
        public const string GUI = "EUREKA_STANDARD";

        string _name;
        int _counter;
        int _max;
        DateTime _exp;

        public EurekaModule(string n, int c, DateTime e)
        {
            _name = n;
            _counter = c;
            _max = c;
            _exp = e;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public int Count
        {
            get { return _counter; }
            set { _counter = value; }
        }
        public int Max
        {
            get { return _max; }
            set { _max = value; }
        }
        public DateTime Expiration
        {
            get { return _exp; }
            set { _exp = value; }
        }
    }
}
