//------------------------------------------------------------------------------
// Service reference of the Eureka WCF service (EurekaWcfServiceLibrary.IEurekaWcfService),
// with the members the manager GUI uses.
//------------------------------------------------------------------------------
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace EurekaLicenseServer.EurekaServiceReference
{
    [DataContract(Name = "EurekaServiceStatus", Namespace = "http://schemas.datacontract.org/2004/07/EurekaWcfServiceLibrary")]
    public partial class EurekaServiceStatus
    {
        /// <summary>
        /// No Name or Order is given, so each member goes on the wire under its property name, and
        /// the members are ordered alphabetically, as these declarations already are. Renaming a
        /// property changes its wire name, and the member then no longer matches the service's
        /// contract.
        /// </summary>
        [DataMember]
        public EurekaClientWcf[] Clients { get; set; }

        [DataMember]
        public EurekaFloatingModuleWcf[] FloatingModules { get; set; }

        [DataMember]
        public EurekaModuleLicenseWcf[] ModuleLicenses { get; set; }

        [DataMember]
        public EurekaModuleWcf[] Modules { get; set; }

        /// <summary>
        /// Carried with the lists so that the receiver can tell when this snapshot was taken.
        /// </summary>
        [DataMember]
        public DateTime UpdateTime { get; set; }

        [DataMember]
        public int Version { get; set; }
    }

    [DataContract(Name = "EurekaClientWcf", Namespace = "http://schemas.datacontract.org/2004/07/EurekaWcfServiceLibrary")]
    public partial class EurekaClientWcf
    {
        [DataMember]
        public EurekaFloatingModuleWcf[] FloatingModules { get; set; }

        [DataMember]
        public bool Hidden { get; set; }

        [DataMember]
        public EurekaModuleLicenseWcf License { get; set; }

        [DataMember]
        public EurekaModuleWcf[] Modules { get; set; }

        [DataMember]
        public string Name { get; set; }
    }

    [DataContract(Name = "EurekaModuleWcf", Namespace = "http://schemas.datacontract.org/2004/07/EurekaWcfServiceLibrary")]
    public partial class EurekaModuleWcf
    {
        [DataMember]
        public int Count { get; set; }

        [DataMember]
        public DateTime Expiration { get; set; }

        [DataMember]
        public int Max { get; set; }

        [DataMember]
        public string Name { get; set; }
    }

    [DataContract(Name = "EurekaModuleLicenseWcf", Namespace = "http://schemas.datacontract.org/2004/07/EurekaWcfServiceLibrary")]
    public partial class EurekaModuleLicenseWcf
    {
        [DataMember]
        public bool Available { get; set; }

        [DataMember]
        public DateTime Expiration { get; set; }

        [DataMember]
        public string Guid { get; set; }

        [DataMember]
        public DateTime Maintenance { get; set; }

        [DataMember]
        public EurekaModuleWcf[] Modules { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ProjectId { get; set; }
    }

    [DataContract(Name = "EurekaFloatingModuleWcf", Namespace = "http://schemas.datacontract.org/2004/07/EurekaWcfServiceLibrary")]
    public partial class EurekaFloatingModuleWcf
    {
        /// <summary>
        /// Only these two members are read; the class does not implement IExtensibleDataObject, so
        /// the serializer skips any other elements in an incoming message.
        /// </summary>
        [DataMember]
        public bool Available { get; set; }

        [DataMember]
        public string Name { get; set; }
    }

    /// <summary>
    /// CallbackContract makes the contract duplex: the service can call NotifyServiceStatus back on
    /// the client. That needs a duplex-capable binding and a callback object. ConfigurationName is
    /// the key the endpoint configuration is looked up by.
    /// </summary>
    [ServiceContract(Name = "IEurekaWcfService", ConfigurationName = "EurekaServiceReference.IEurekaWcfService", CallbackContract = typeof(IEurekaWcfServiceCallback))]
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
        void SubscribeClient();

        [OperationContract]
        void UnsubscribeClient();

        [OperationContract]
        void KeepAlive();

        [OperationContract]
        void ChangeLicenseName(int idx, string name);
    }

    public interface IEurekaWcfServiceCallback
    {
        /// <summary>
        /// One-way: the service does not wait while the client handles the status, and exceptions
        /// in the handler are not returned to it. The explicit Action must equal the one the
        /// service sends, or the message is not dispatched to this method.
        /// </summary>
        [OperationContract(IsOneWay = true, Action = "http://tempuri.org/IEurekaWcfService/NotifyServiceStatus")]
        void NotifyServiceStatus(EurekaServiceStatus s);
    }

    public partial class EurekaWcfServiceClient : DuplexClientBase<IEurekaWcfService>, IEurekaWcfService
    {
        /// <summary>
        /// The InstanceContext must wrap an IEurekaWcfServiceCallback implementation, which
        /// receives the status pushes. No endpoint is passed, so the base class reads it from
        /// configuration under the contract's ConfigurationName.
        /// </summary>
        public EurekaWcfServiceClient(InstanceContext callbackInstance) : base(callbackInstance)
        {
        }

        public EurekaServiceStatus GetStatus()
        {
            // Each call forwards to the channel, which the base class opens on first use.
            // Communication failures and service faults surface to the caller as exceptions.
            return Channel.GetStatus();
        }

        public void ForceReleaseModule(string client, string module)
        {
            Channel.ForceReleaseModule(client, module);
        }

        public void ForceReleaseAllModules(string client)
        {
            Channel.ForceReleaseAllModules(client);
        }

        public void ForceReleaseLicense(string client)
        {
            Channel.ForceReleaseLicense(client);
        }

        public void SubscribeClient()
        {
            Channel.SubscribeClient();
        }

        public void UnsubscribeClient()
        {
            Channel.UnsubscribeClient();
        }

        public void KeepAlive()
        {
            Channel.KeepAlive();
        }

        public void ChangeLicenseName(int idx, string name)
        {
            // Passes the index and the new name through unchanged.
            Channel.ChangeLicenseName(idx, name);
        }
    }
}
