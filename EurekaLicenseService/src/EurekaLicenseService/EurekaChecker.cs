/*
 * Base for license checks that run on their own thread inside the Windows service. Subclasses
 * override DoCheck and StartingCheck and assign mThread. LockLicense and UnlockLicense switch the
 * EurekaLicense singleton between locked and unlocked and pass the change on to the
 * EurekaServerListener.
 */
using System;
using EurekaLicenseLibrary;
using System.Threading;
using System.ServiceProcess;
using System.Diagnostics;

namespace EurekaLicenseService
{
    public abstract class EurekaChecker
    {
        private const int SERVICE_WAIT_TIMER = 20;
        
        protected Thread mThread;
        protected EurekaLicenseService mService;
        protected ServiceController mServiceController;
        protected bool mbCheckFailed;
        protected EurekaServerListener mServerListener;

        /// <summary>
        /// Taken from EurekaLicense.Instance, the same property the workers and listeners read.
        /// </summary>
        protected EurekaLicense mLicense = EurekaLicense.Instance;

        public EurekaChecker(EurekaLicenseService els, EurekaServerListener serverListener)
        {
            mService = els;
            mServiceController = new ServiceController(mService.ServiceName);
            mServerListener = serverListener;
        }

        public virtual void DoCheck()
        {

        }
        public virtual bool StartingCheck()
        {
            return true;
        }
        /// <summary>
        /// Needs mThread to have been assigned by a subclass; nothing is done when the thread has
        /// already finished.
        /// </summary>
        public virtual void StopChecker()
        {
            if (mThread.IsAlive)
            {
                mThread.Abort();
            }
        }
        /// <summary>
        /// Locks every license first, then has the listener force every client to release.
        /// Exceptions are only logged, so one thrown by LockAllLicenses skips the force-release.
        /// </summary>
        protected void LockLicense()
        {
            try
            {
                mLicense.LockAllLicenses();
                mServerListener.ForceReleaseAllLicenses();
                LogMessage("License locked", EventLogEntryType.Error);

            }
            catch (Exception ex)
            {
                LogMessage(ex.Message, EventLogEntryType.Error);
            }
        }
        /// <summary>
        /// Mirror of LockLicense: unlocks, then has the listener publish the new status; failures
        /// are logged, not thrown.
        /// </summary>
        protected void UnlockLicense()
        {
            try
            {
                mLicense.UnlockAllLicenses();
                mServerListener.NotifyStatus();
                LogMessage("License unlocked", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                LogMessage(ex.Message, EventLogEntryType.Error);
            }
        }
        protected void LogMessage(string s)
        {
            mService.WriteLog(s, EventLogEntryType.Information);
        }
        protected void LogMessage(string s, EventLogEntryType t)
        {
            mService.WriteLog(s, t);
        }
    }
}
