// Stands in for the maker's licence server, which cannot be had here. It refuses every
// activation: it makes no key, accepts none, and nothing passes it.
using PROXY.Enums;
using PROXY.Resources;

namespace PROXY.Stubs
{
    public static class LicenseServer
    {
        /// <summary>
        /// Always FailedToActivate, with a refusal text that names the computer ID
        /// </summary>
        public static LicenseState Activate(string computerId, string activationKey, string computerKey, out string licenseInfo)
        {
            licenseInfo = string.Format(CommonResources.LicenseActivationRefused, computerId);
            return LicenseState.FailedToActivate;
        }
    }
}
