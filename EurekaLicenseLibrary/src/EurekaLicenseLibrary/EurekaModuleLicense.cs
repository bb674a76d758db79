/*
 * Data holder for one license record, bundling ids, name, expiration and maintenance dates,
 * project id, guid, user name, an availability flag and its EurekaModule list. The full
 * constructor marks the license available and sets the user name to empty. The parameterless one
 * leaves every field at its default: null strings and list, false availability and
 * DateTime.MinValue dates.
 */
using System;
using System.Collections.Generic;

namespace EurekaLicenseLibrary
{
    public class EurekaModuleLicense
    {
        int _id;
        int _idx;
        string _name;
        DateTime _exp;
        DateTime _mnt;
        List<EurekaModule> _modules;
        bool _avail;
        string _projectid;
        string _guid;
        /// <summary>
        /// Not a constructor parameter; it is only filled through UserName.
        /// </summary>
        string _user_name;

        /// <summary>
        /// Leaves Modules null, so callers must assign a list before iterating it.
        /// </summary>
        public EurekaModuleLicense() 
        {
        }
        public EurekaModuleLicense(int id, int idx, string name, DateTime exp, DateTime mnt, string projectId, string guid, List<EurekaModule> modules)
        {
            _id = id;
            _idx = idx;
            _name = name;
            _exp = exp;
            // The caller's list is stored as given, so later changes to it show up through
            // Modules.
            _modules = modules;
            _avail = true;
            _mnt = mnt;
            _projectid = projectId;
            _guid = guid;
            _user_name = string.Empty;
        }

        public string UserName
        {
            get { return _user_name; }
            set { _user_name = value; }
        }
        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }
        public int IDX
        {
            get { return _idx; }
            set { _idx = value; }
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public DateTime Expiration
        {
            get { return _exp; }
            set { _exp = value; }
        }
        public DateTime Maintenance
        {
            get { return _mnt; }
            set { _mnt = value; }
        }
        public List<EurekaModule> Modules
        {
            get { return _modules; }
            set { _modules = value; }
        }
        public bool Available
        {
            get { return _avail; }
            set { _avail = value; }
        }
        public string ProjectId
        {
            get { return _projectid; }
            set { _projectid = value; }
        }
        public string Guid
        { 
            get {return _guid;}
            set {_guid = value;}
        }
    }
}
