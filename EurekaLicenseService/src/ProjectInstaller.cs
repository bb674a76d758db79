using System.Configuration.Install;
using System.ServiceProcess;

/// <summary>
/// ProjectInstaller
/// </summary>
[System.ComponentModel.RunInstaller(true)]
public sealed class ProjectInstaller
    : Installer
{
    private System.ComponentModel.IContainer components;
    /// <summary>
    /// Must share the Installers collection with serviceInstaller, which takes the service's logon
    /// account from it.
    /// </summary>
    private ServiceProcessInstaller serviceProcess;
    private ServiceInstaller serviceInstaller;

    /// <summary>
    /// RunInstaller(true) lets installer tools create this class through this public parameterless
    /// constructor.
    /// </summary>
    public ProjectInstaller()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">
    /// true if managed resources should be disposed; 
    /// otherwise, false.
    /// </param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        // Runs whether or not disposing is true.
        base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary>
    /// Input required by the Windows Designer.
    /// </summary>
    private void InitializeComponent()
    {
        serviceProcess = new ServiceProcessInstaller();
        serviceInstaller = new ServiceInstaller();

        // Service will run under system account
        serviceProcess.Account = ServiceAccount.LocalSystem;
        serviceProcess.Password = null;
        serviceProcess.Username = null;
        
        // Service will have Start Type of Manual
        serviceInstaller.ServiceName = "EurekaLicenseService";

        Installers.AddRange(new Installer[]{serviceProcess,serviceInstaller});
        
    }

    #endregion
}
