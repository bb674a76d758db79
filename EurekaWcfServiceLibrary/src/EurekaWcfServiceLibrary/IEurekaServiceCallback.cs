/*
 * One-way callback through which the service pushes status snapshots without waiting for a reply.
 */
using System.ServiceModel;

namespace EurekaWcfServiceLibrary
{
    public interface IEurekaServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void NotifyServiceStatus(EurekaServiceStatus s);
    }
}
