using PROXY.Enums;
using PROXY.Model;

namespace PROXY.Interfaces
{
    /// <summary>
    /// The state of the broadcast proxy that the service and the pages share.
    /// </summary>
    public interface IInfrastructure
    {
        NetmanConfig Config { get; }

        BroadcastProxyState ProxyState { get; }

        LicenseProvider LicenseProvider { get; }

        /// <summary>
        /// Takes over the changed values of the new config, saves and applies them
        /// </summary>
        ConfigChangeType UpdateConfig(NetmanConfig newConfig);

        /// <summary>
        /// Stores the keys and asks the licence server to activate this computer with them
        /// </summary>
        void ActivateLicense(string activationKey, string computerKey);
    }
}
