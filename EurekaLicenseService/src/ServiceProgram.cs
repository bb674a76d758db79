/*
 * The entry point either installs or uninstalls the service when started from a console, or runs
 * it under the service control manager otherwise. Install re-registers the service, creates the
 * event log and its two sources if the log is missing, and switches the start type to Automatic
 * through ServiceControlNative. Any exception on the console path is logged and printed rather
 * than rethrown.
 */
using System;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using EurekaLicenseLibrary;

/// <summary>
/// Program
/// </summary>
internal static class ServiceProgram
{
    /// <summary>
    /// Defines the entry point of the application.
    /// </summary>
    private static void Main(string[] args)
    {
        LicenseService svc = new LicenseService();

        if (Environment.UserInteractive)
        {
            try
            {
                // Arguments are joined without separators, so only text that concatenates to
                // exactly "--install" or "/u" selects an action; anything else, including no
                // arguments, does nothing.
                string parameter = string.Concat(args);
                switch (parameter)
                {
                    case "--install":
                        {
                            // Any existing registration is removed first, so the install runs
                            // against a service that is not yet registered.
                            if ( IsServiceRegistered(svc.ServiceName) )
                            {
                                ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                            }
                            ManagedInstallerClass.InstallHelper(new[] { Assembly.GetExecutingAssembly().Location });

                            // If the Log doesn't exist, Create the source and the associated log.
                            if (!System.Diagnostics.EventLog.Exists("EurekaLicenseService"))
                            {

                                // CreateEventSource also creates the named log, so both sources
                                // are registered only when that log is absent; if the log already
                                // exists, the sources are not checked.
                                if (!System.Diagnostics.EventLog.SourceExists("EurekaLicenseClient"))
                                {
                                    System.Diagnostics.EventLog.CreateEventSource("EurekaLicenseClient", "EurekaLicenseService");
                                }
                                if (!System.Diagnostics.EventLog.SourceExists("EurekaLicenseService"))
                                {
                                    System.Diagnostics.EventLog.CreateEventSource("EurekaLicenseService", "EurekaLicenseService");
                                }
                            }

                            ServiceController controller = new ServiceController(svc.ServiceName);

                            // ProjectInstaller does not set a start type, so the service registers
                            // as Manual and is switched to Automatic here.
                            ServiceControlNative.SetServiceStartMode(controller, ServiceStartMode.Automatic);

                            EurekaLicenseLibrary.Logger.Log(Logger.LOG_EVENT_SERVICE, Logger.LOG_CATEGORY_NONE, "Eureka license service has been installed as auto-starting type.");
                            Console.WriteLine("Eureka license service has been installed as auto-starting type.");
                            break;
                        }
                    case "/u":
                        {
                            if (IsServiceRegistered(svc.ServiceName))
                            {
                                ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                            }

                            EurekaLicenseLibrary.Logger.Log(Logger.LOG_EVENT_SERVICE, Logger.LOG_CATEGORY_NONE, "Eureka license service has been installed as manual-starting type.");
                            Console.WriteLine("Eureka license service has been installed as manual-starting type.");
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LOG_EVENT_EXCEPTION, Logger.LOG_CATEGORY_NONE, ex.Message);
                Console.WriteLine("Exception has occurred : " + ex.Message);
            }
        }
        else
        {
            // The handler only logs the exception message; it does not stop the process from
            // terminating.
            AppDomain.CurrentDomain.UnhandledException += AppDomainOnUnhandledException;

            ServiceBase[] servicesToRun = { svc };

            ServiceBase.Run(servicesToRun);
        }
    }

    private static void AppDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs unhandeledExceptionEventArgs)
    {
        if (unhandeledExceptionEventArgs != null && unhandeledExceptionEventArgs.ExceptionObject != null)
        {
            Exception exception = (Exception)unhandeledExceptionEventArgs.ExceptionObject;
            EurekaLicenseLibrary.Logger.Log(Logger.LOG_EVENT_EXCEPTION, Logger.LOG_GROUP_SYSTEM, exception.Message);
        }
    }

    private static bool IsServiceRegistered(string service_name)
    {
        // Compares names exactly and case-sensitively against every installed service.
        foreach (ServiceController sc in ServiceController.GetServices())
        {
            if (sc.ServiceName == service_name)
            {
                return true;
            }
        }

        return false;
    }
}
