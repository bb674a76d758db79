/*
 * Receives status notifications through the Eureka WCF callback contract and passes each one to
 * the shared static StatusChanged delegate. That delegate starts as a do-nothing handler, so
 * notifications that arrive before a subscriber is assigned are dropped.
 */
using System;
using EurekaLicenseServer.EurekaServiceReference;

public sealed class EurekaCallbackHandler : IEurekaWcfServiceCallback
{
    /// <summary>
    /// Static, so assigning it redirects notifications from every handler instance; a null value
    /// would make NotifyServiceStatus throw.
    /// </summary>
    public static Action<EurekaServiceStatus> StatusChanged;
    private static readonly Action<EurekaServiceStatus> defaultHandler;

    public EurekaCallbackHandler()
    {

    }

    static EurekaCallbackHandler()
    {
        if (defaultHandler == null)
        {
            defaultHandler = IgnoreStatus;
        }

        StatusChanged = defaultHandler;
    }

    public void NotifyServiceStatus(EurekaServiceStatus status)
    {
        StatusChanged(status);
    }

    private static void IgnoreStatus(EurekaServiceStatus status)
    {
    }
}
