/*
 * Declares the force-release operations, by client and module name, that EurekaWcfService forwards
 * to its assigned listener.
 */
namespace EurekaWcfServiceLibrary
{
    public interface IEurekaServerListener
    {
        void ForceReleaseModule(string client, string module);
        void ForceReleaseAllModules(string client);
        void ForceReleaseLicense(string client);
    }
}
