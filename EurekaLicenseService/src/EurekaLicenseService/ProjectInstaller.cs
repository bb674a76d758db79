/*
 * Registers the service with the installer framework to run under the LocalSystem account, so no
 * user name or password is set, and to install as "Eureka License Service".
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace EurekaLicenseService
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller EurekaServiceProcessInstaller;
        private ServiceInstaller EurekaServiceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Adds both installers together, so one install or uninstall handles the process account
        /// and the service entry.
        /// </summary>
        private void InitializeComponent()
        {
            EurekaServiceProcessInstaller = new ServiceProcessInstaller();
            EurekaServiceInstaller = new ServiceInstaller();

            EurekaServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            EurekaServiceProcessInstaller.Password = null;
            EurekaServiceProcessInstaller.Username = null;

            EurekaServiceInstaller.ServiceName = "Eureka License Service";

            Installers.AddRange(new Installer[] { EurekaServiceProcessInstaller, EurekaServiceInstaller });
        }
    }
}
