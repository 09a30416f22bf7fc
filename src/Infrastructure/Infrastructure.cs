/*
 * Loads the config from config/config.json under the application directory, or uses a default
 * NetmanConfig when the file is missing, then applies its culture and log level. It also creates
 * the shared proxy state and a licence provider that starts as NoLicense. UpdateConfig merges a
 * posted config into the held one and writes the file only when something changed. It then acts on
 * each change flag: culture and log level are applied at once, and an address change sets the
 * state to Checking so that the service checks the new target again.
 */
using PROXY.Enums;
using PROXY.Interfaces;
using PROXY.Model;
using PROXY.Resources;
using PROXY.Stubs;
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace PROXY.Infrastructure
{
    /// <summary>
    /// Holds the config, saved as config/config.json, the proxy state and the licence.
    /// </summary>
    public class Infrastructure : IInfrastructure
    {
        /// <summary>
        /// Tests write their config to this same path before the host starts.
        /// </summary>
        private static readonly string ConfigFile = Path.Combine(AppContext.BaseDirectory, "config", "config.json");

        public Infrastructure()
        {
            Config = File.Exists(ConfigFile)
                ? JsonSerializer.Deserialize<NetmanConfig>(File.ReadAllText(ConfigFile))
                : new NetmanConfig();
            // Both apply steps read Config, so they must run after it is loaded.
            ApplyCulture();
            ApplyLogLevel();
            ProxyState = new BroadcastProxyState();
            LicenseProvider = new LicenseProvider();
            LicenseProvider.SetLicenseState(LicenseState.NoLicense, CommonResources.LicenseNoLicense);
        }

        public NetmanConfig Config { get; }

        public BroadcastProxyState ProxyState { get; }

        public LicenseProvider LicenseProvider { get; }

        public ConfigChangeType UpdateConfig(NetmanConfig newConfig)
        {
            // Update changes Config in place and returns the flags of the fields that differed;
            // equal values give None, so nothing is written or applied.
            ConfigChangeType changes = Config.Update(newConfig);
            if (changes != ConfigChangeType.None)
            {
                // The config directory may not exist on the first save, since the file is only
                // read when present.
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
                File.WriteAllText(ConfigFile, JsonSerializer.Serialize(Config));
            }

            if (changes.HasFlag(ConfigChangeType.CultureChange))
            {
                ApplyCulture();
            }

            if (changes.HasFlag(ConfigChangeType.LogLevelChange))
            {
                ApplyLogLevel();
            }

            if (changes.HasFlag(ConfigChangeType.IPAddressChange))
            {
                // CheckLoop checks at once whenever it sees Checking, so the new address is tested
                // within about a second instead of at the next ten-second check.
                ProxyState.OperationalState = OperationalState.Checking;
            }

            return changes;
        }

        public void ActivateLicense(string activationKey, string computerKey)
        {
            LicenseProvider.ActivationKey = activationKey;
            LicenseProvider.ComputerKey = computerKey;
            // Whatever the server returns, state and text, replaces the previous licence state,
            // including when activation fails.
            LicenseState state = LicenseServer.Activate(LicenseProvider.ComputerId, activationKey, computerKey, out string licenseInfo);
            LicenseProvider.SetLicenseState(state, licenseInfo);
        }

        private void ApplyCulture()
        {
            // Setting the defaults changes the culture of threads that have not set their own, so
            // pages and resource lookups render in the configured language.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(Config.Culture);
        }

        /// <summary>
        /// The ordinals of NLog's levels match those of Microsoft.Extensions.Logging
        /// </summary>
        private void ApplyLogLevel()
        {
            // The ordinal is taken as it stands; for example, Debug (1) maps to NLog Debug and
            // Information (2) maps to NLog Info.
            NLog.LogLevel minLevel = NLog.LogLevel.FromOrdinal((int)Config.LogLevel);
            foreach (var rule in NLog.LogManager.Configuration.LoggingRules)
            {
                // Every rule gets the same range, from the configured minimum up to Fatal.
                rule.SetLoggingLevels(minLevel, NLog.LogLevel.Fatal);
            }

            // Loggers that already exist only pick up the changed rules after this call.
            NLog.LogManager.ReconfigExistingLoggers();
        }
    }
}
