// Stand-in for System.ServiceProcess.ServiceController, the Windows service manager, which Mono lacks.
// mono-service runs the service: it is Running while the lock file that mono-service keeps for it
// (/tmp/<name>.exe.lock) names a live process, else Stopped; StartPending in the lock file's first
// seconds, while OnStart runs (mono-service writes the lock file before it calls OnStart). Start runs mono-service on <name>.exe
// beside the running program; Stop sends SIGTERM, so that the service's OnStop runs.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        private const string LOCK_SUFFIX = ".exe.lock";
        private const int START_SECONDS = 3;

        private string mServiceName;
        private ServiceControllerStatus mStatus;

        public ServiceController(string name)
        {
            mServiceName = name;
            Refresh();
        }

        public string ServiceName
        {
            get { return mServiceName; }
        }

        public ServiceControllerStatus Status
        {
            get { return mStatus; }
        }

        private string LockFile
        {
            get { return Path.Combine(Path.GetTempPath(), mServiceName + LOCK_SUFFIX); }
        }

        private int GetPid()
        {
            int pid;
            if (File.Exists(LockFile) && int.TryParse(File.ReadAllText(LockFile).Trim(), out pid) && Directory.Exists("/proc/" + pid))
            {
                return pid;
            }
            return 0;
        }

        public void Refresh()
        {
            mStatus = GetPid() == 0 ? ServiceControllerStatus.Stopped
                : DateTime.Now - File.GetLastWriteTime(LockFile) < TimeSpan.FromSeconds(START_SECONDS) ? ServiceControllerStatus.StartPending
                : ServiceControllerStatus.Running;
        }

        public void Start()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, mServiceName + ".exe");
            ProcessStartInfo info = new ProcessStartInfo("mono-service", "\"" + exe + "\"");
            info.UseShellExecute = false;
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Process.Start(info).WaitForExit();
        }

        public void Stop()
        {
            int pid = GetPid();
            if (pid != 0)
            {
                Process.Start("kill", "-TERM " + pid).WaitForExit();
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            WaitForStatus(desiredStatus, TimeSpan.MaxValue);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime start = DateTime.Now;
            Refresh();
            while (mStatus != desiredStatus)
            {
                if (timeout != TimeSpan.MaxValue && DateTime.Now - start > timeout)
                {
                    throw new System.ServiceProcess.TimeoutException("Service " + mServiceName + " did not reach " + desiredStatus);
                }
                Thread.Sleep(250);
                Refresh();
            }
        }

        public static ServiceController[] GetServices()
        {
            List<ServiceController> services = new List<ServiceController>();
            foreach (string file in Directory.GetFiles(Path.GetTempPath(), "*" + LOCK_SUFFIX))
            {
                string name = Path.GetFileName(file);
                services.Add(new ServiceController(name.Substring(0, name.Length - LOCK_SUFFIX.Length)));
            }
            return services.ToArray();
        }
    }
}
