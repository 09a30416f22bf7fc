/*
 * Unit tests that check the rules of the model, validation and licence types directly, without
 * starting the host. They cover the size limit of the request log, each address error, the change
 * flags of a config update, and the trial warning threshold.
 */
using PROXY.Enums;
using PROXY.Model;
using PROXY.Resources;
using PROXY.Validation;
using System.Linq;
using Xunit;

namespace PROXY.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData(OperationalState.NotConfigured)]
        [InlineData(OperationalState.Working)]
        public void RequestsLogKeepsTheNewestFifteenEntries(OperationalState state)
        {
            // Using two states shows that logging does not depend on the state.
            var proxyState = new BroadcastProxyState { OperationalState = state };
            for (int i = 0; i < 20; i++)
            {
                proxyState.AddRequestLog(i.ToString());
            }

            // Of the 20 entries, only 5 to 19 remain, newest first: 19 down to 5.
            Assert.Equal(Enumerable.Range(5, 15).Reverse().Select(i => i.ToString()), proxyState.RequestsLog);
        }

        [Fact]
        public void CheckAddressStringTellsEachFault()
        {
            Assert.Equal(string.Empty, CheckAddressString.GetError("127.0.0.2"));
            Assert.Equal(CommonResources.ValidationAddressIsEmpty, CheckAddressString.GetError(""));
            // Short forms such as 127.1 are rejected even though they parse as addresses.
            Assert.Equal(CommonResources.ValidationInvalidIPv4, CheckAddressString.GetError("127.1"));
            Assert.Equal(CommonResources.ValidationInvalidIPv4, CheckAddressString.GetError("::1"));
            // The .invalid domain never resolves, so this name always yields the resolve error.
            Assert.Equal(CommonResources.ValdationDoesNotResolveToAny, CheckAddressString.GetError("no-such-host.invalid"));
            // A host name is accepted when it resolves.
            Assert.Equal(string.Empty, CheckAddressString.GetError("localhost"));
        }

        [Fact]
        public void ConfigUpdateReportsWhatChanged()
        {
            var config = new NetmanConfig { Address = "127.0.0.2", Culture = "en" };
            // An update with equal values reports None.
            Assert.Equal(ConfigChangeType.None, config.Update(new NetmanConfig { Address = "127.0.0.2", Culture = "en" }));

            var changes = config.Update(new NetmanConfig { Address = "127.0.0.3", Culture = "de", LogLevel = Microsoft.Extensions.Logging.LogLevel.Error });

            Assert.Equal(ConfigChangeType.IPAddressChange | ConfigChangeType.CultureChange | ConfigChangeType.LogLevelChange, changes);
            Assert.Equal(("127.0.0.3", "de", Microsoft.Extensions.Logging.LogLevel.Error), (config.Address, config.Culture, config.LogLevel));
        }

        [Fact]
        public void TrialWarnsWithFewerThanFourDaysLeft()
        {
            var licenseProvider = new LicenseProvider();
            // 3.5 days left gives the warning style, while exactly 4 days gives success, so the
            // threshold is below four days.
            licenseProvider.SetLicenseState(LicenseState.TrialLicense, "trial", 3.5);
            Assert.Equal("text-warning", licenseProvider.LicenseInfoStyle);

            licenseProvider.SetLicenseState(LicenseState.TrialLicense, "trial", 4);
            Assert.Equal("text-success", licenseProvider.LicenseInfoStyle);
        }
    }
}
