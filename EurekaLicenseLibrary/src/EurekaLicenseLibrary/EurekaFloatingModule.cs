/*
 * Carries one floating module's record: two integer identifiers, a name, expiration and
 * maintenance dates, an availability flag and a user name. Each is a plain read/write property
 * with no checks.
 */
using System;

namespace EurekaLicenseLibrary
{
    public class EurekaFloatingModule {
        private int      _id;//id
        private int      _idx;//index auxiliar
        private string   _name;//nombre
        private DateTime _exp;//expiración
        private DateTime _mnt;//mantenimiento
        private bool     _available;//disponibilidad
        private string   _username;//perfil del usuario loggeado


        /// <summary>
        /// Leaves the strings null and both dates at default(DateTime), so callers must set the
        /// properties afterwards.
        /// </summary>
        public EurekaFloatingModule()
        {

        }

        public EurekaFloatingModule(int id, int idx, string name, DateTime exp, DateTime mnt, bool available)
        {
            _id      = id; 
            _idx     = idx;
            _name    = name; 
            _exp     = exp; 
            _mnt     = mnt; 
            _available = available;
            // The user name starts as an empty string here, while the parameterless constructor
            // leaves it null.
            _username  = string.Empty;
        }

        public string UserName {
            get { return _username;}
            set { _username = value;}
        }

        public int ID {
            get { return _id; }
            set { _id = value;}
        }

        public int IDX {
            get { return _idx; }
            set { _idx = value;}
        }

        public string Name {
            get { return _name; }
            set { _name = value;}
        }

        public DateTime Expiration {
            get { return _exp; }
            set { _exp = value;}
        }

        public DateTime Maintenance {
            get { return _mnt; }
            set { _mnt = value;}
        }

        public bool Available {
            get { return _available; }
            set { _available = value;}
        }
    }
}
