/*
 * Describes one connected client as a serializable data contract: its name, its address, the
 * modules it holds, an optional module license, its floating modules and a hidden flag. The
 * constructor starts both module lists empty and the client visible. RemoveModule edits the
 * Modules list in place.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EurekaWcfServiceLibrary
{
    [DataContract]
    public class EurekaClientWcf
    {
        private string mName;
        private string mAddress;
        private List<EurekaModuleWcf> mModules;
        private EurekaModuleLicenseWcf mModuleLicense;
        private List<EurekaFloatingModuleWcf> mFloatingModules;
        private bool mHidden;

        public EurekaClientWcf (string n, string a)
        {
            Name = n;
            Address = a;
            // Both lists start empty, not null, so callers can add to them or loop over them at
            // once. License stays null until it is assigned.
            Modules = new List<EurekaModuleWcf>();
            FloatingModules = new List<EurekaFloatingModuleWcf>();
            Hidden = false;
        }

        [DataMember]
        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }
        
        [DataMember]
        public string Address
        {
            get { return mAddress; }
            set { mAddress = value; }
        }

        [DataMember]
        public List<EurekaModuleWcf> Modules
        {
            get { return mModules; }
            set { mModules = value; }
        }

        [DataMember]
        public EurekaModuleLicenseWcf License
        {
            get { return mModuleLicense; }
            set { mModuleLicense = value; }
        }

        [DataMember]
        public List<EurekaFloatingModuleWcf> FloatingModules
        {
            get { return mFloatingModules; }
            set { mFloatingModules = value; }
        }

        [DataMember]
        public bool Hidden
        {
            get { return mHidden; }
            set { mHidden = value; }
        }

        /// <summary>
        /// Removes only the first module whose Name equals m, using case-sensitive ordinal string
        /// comparison. Later duplicates stay, and an unknown name leaves the list unchanged. The
        /// break ends the loop right after Remove, so the shifted indexes are never read.
        /// </summary>
        public void RemoveModule(string m)
        {
            for (int i = 0; i < Modules.Count; i++ )
            {
                EurekaModuleWcf module = Modules[i];
                if (module.Name == m) 
                {
                    Modules.Remove(module);
                    break;
                }
            }
        } 
    }
}
