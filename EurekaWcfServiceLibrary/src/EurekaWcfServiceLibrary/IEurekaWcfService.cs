/*
 * Declares the duplex service contract: status queries, force-release commands, subscription
 * management, keep-alive and license renaming. IEurekaServiceCallback is the callback contract
 * that clients must implement to receive pushed status.
 */
using System.ServiceModel;

namespace EurekaWcfServiceLibrary
{
    [ServiceContract(CallbackContract = typeof(IEurekaServiceCallback))]
    public interface IEurekaWcfService
    {
        [OperationContract]
        EurekaServiceStatus GetStatus();

        [OperationContract]
        void ForceReleaseModule(string client, string module);

        [OperationContract]
        void ForceReleaseAllModules(string client);

        [OperationContract]
        void ForceReleaseLicense(string client);

        [OperationContract]
        void NotifyStatus();

        [OperationContract]
        void SubscribeClient();

        [OperationContract]
        void UnsubscribeClient();

        [OperationContract]
        void KeepAlive();

        [OperationContract]
        void ChangeLicenseName(int idx, string name);
    }  
}
