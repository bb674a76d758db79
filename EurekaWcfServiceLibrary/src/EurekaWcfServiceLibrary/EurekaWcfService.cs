/*
 * Implements the duplex service contract as one shared instance that handles calls one at a time,
 * as set by the ServiceBehavior attribute. GetStatus returns the shared EurekaServiceStatus.
 * Force-release requests go to a listener, which must be set through EurekaServerListener before
 * those calls. Status pushes go to a single static subscriber callback, which NotifyStatus fills
 * from the caller when it is empty and clears when sending fails.
 */
using System;
using System.Linq;
using System.ServiceModel;

using EurekaLicenseLibrary;

namespace EurekaWcfServiceLibrary
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class EurekaWcfService : IEurekaWcfService
    {
        EurekaLicense mLicense = EurekaLicense.Instance;
        IEurekaServerListener mEurekaListener;
        /// <summary>
        /// Static, so only one subscriber is held at a time, and each SubscribeClient replaces the
        /// previous one.
        /// </summary>
        public static IEurekaServiceCallback mSubscriber = null;
        private object mLockObj = new object();

        public EurekaWcfService()
        {
        }
        public EurekaServiceStatus GetStatus()
        {
            return EurekaServiceStatus.Instance;
        }

        public void ForceReleaseModule(string client, string module)
        {
            mEurekaListener.ForceReleaseModule(client, module);
        }

        public void ForceReleaseAllModules(string client)
        {
            mEurekaListener.ForceReleaseAllModules(client);
        }

        public void ForceReleaseLicense(string client)
        {
            mEurekaListener.ForceReleaseLicense(client);
        }

        public IEurekaServerListener EurekaServerListener
        {
            set { mEurekaListener = value; }
        }

        public void SubscribeClient()
        {
            mSubscriber = OperationContext.Current.GetCallbackChannel<IEurekaServiceCallback>();            
        }

        public void UnsubscribeClient()
        {
            mSubscriber = null;
        }

        public void NotifyStatus()
        {
            try
            {
                if (mSubscriber == null)
                {
                    mSubscriber = OperationContext.Current.GetCallbackChannel<IEurekaServiceCallback>();
                }
                if (mSubscriber != null)
                {
                    mSubscriber.NotifyServiceStatus(EurekaServiceStatus.Instance);
                }
            }
            catch (Exception e)
            {
                // Because the subscriber is dropped on any failure, the next NotifyStatus or
                // KeepAlive takes the calling client's channel afresh.
                UnsubscribeClient();
                Logger.Trace("NotifyStatus", e.Message + ", " + e.StackTrace);
            }
        }

        public void KeepAlive()
        {
            // A keep-alive call also pushes the current status to the subscriber.
            NotifyStatus();
        }

        public void ChangeLicenseName(int idx, string name)
        {
            mLicense.ChangeLicenseName(idx, name);
        }
    }
}
