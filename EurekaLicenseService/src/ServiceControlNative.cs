/*
 * Changes an installed Windows service's start type through the Win32 service control manager.
 * SetServiceStartMode opens the manager, then opens the service with query and change-config
 * rights, and calls ChangeServiceConfig with only the start type set. Each failure throws
 * ExternalException after closing the handles opened so far.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

/// <summary>
/// Changes the start type of an installed windows service.
/// </summary>
public static class ServiceControlNative
{
    /// <summary>
    /// The Win32 value telling ChangeServiceConfig to keep a setting as it is.
    /// </summary>
    private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
    private const uint SERVICE_QUERY_CONFIG = 0x00000001;
    private const uint SERVICE_CHANGE_CONFIG = 0x00000002;
    /// <summary>
    /// Full access to the service control manager, which normally requires administrator rights.
    /// </summary>
    private const uint SC_MANAGER_ALL_ACCESS = 0x000F003F;

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ChangeServiceConfig(IntPtr hService, uint nServiceType, uint nStartType, uint nErrorControl,
        string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, [In] char[] lpDependencies,
        string lpServiceStartName, string lpPassword, string lpDisplayName);

    [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr OpenSCManagerW(string machineName, string databaseName, uint dwAccess);

    [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
    public static extern int CloseServiceHandle(IntPtr hSCObject);

    /// <summary>
    /// Sets the start mode of the given service.
    /// </summary>
    /// <param name="svc">The service controller.</param>
    /// <param name="mode">The start mode.</param>
    public static void SetServiceStartMode(ServiceController svc, ServiceStartMode mode)
    {
        IntPtr scManagerHandle = OpenSCManagerW(null, null, SC_MANAGER_ALL_ACCESS);
        if (scManagerHandle == IntPtr.Zero)
        {
            throw new ExternalException("Open Service Manager Error");
        }

        IntPtr serviceHandle = OpenService(scManagerHandle, svc.ServiceName, SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);
        if (serviceHandle == IntPtr.Zero)
        {
            CloseServiceHandle(scManagerHandle);
            throw new ExternalException("Open Service Error");
        }

        // ServiceStartMode values equal the Win32 start-type codes, so the cast passes the mode
        // through unchanged (Automatic is 2, Manual 3, Disabled 4). SERVICE_NO_CHANGE, the null
        // strings and IntPtr.Zero leave every other setting as it was.
        bool result = ChangeServiceConfig(serviceHandle, SERVICE_NO_CHANGE, (uint)mode, SERVICE_NO_CHANGE,
            null, null, IntPtr.Zero, null, null, null, null);
        if (!result)
        {
            // The error code is read before CloseServiceHandle runs, because later calls could
            // replace the last Win32 error.
            int nError = Marshal.GetLastWin32Error();
            Win32Exception win32Exception = new Win32Exception(nError);
            CloseServiceHandle(serviceHandle);
            CloseServiceHandle(scManagerHandle);
            throw new ExternalException("Could not change service start type: " + win32Exception.Message);
        }

        CloseServiceHandle(serviceHandle);
        CloseServiceHandle(scManagerHandle);
    }
}
