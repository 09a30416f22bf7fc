using Microsoft.Extensions.DependencyInjection;
using PROXY.Enums;
using PROXY.Interfaces;
using PROXY.Model;
using PROXY.Resources;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace PROXY.Tests
{
    public class ProxyServiceTests
    {
        /// <summary>
        /// A second loopback address lets the target use the netman port beside the proxy's own
        /// binding on 127.0.0.1.
        /// </summary>
        private static readonly IPEndPoint Target = new IPEndPoint(IPAddress.Parse("127.0.0.2"), 23232);

        /// <summary>
        /// Answers like a netman: "version" gives "2.5.1", and any other request is echoed with a
        /// "target: " prefix. The loop runs until the client is disposed.
        /// </summary>
        private static async Task PlayTarget(UdpClient target)
        {
            while (true)
            {
                var received = await target.ReceiveAsync();
                var request = Encoding.ASCII.GetString(received.Buffer);
                var answer = Encoding.ASCII.GetBytes(request == "version" ? "2.5.1" : "target: " + request);
                await target.SendAsync(answer, answer.Length, received.RemoteEndPoint);
            }
        }

        [Fact]
        public async Task RelaysRequestsToTheTargetAndBack()
        {
            using var target = new UdpClient(Target);
            _ = PlayTarget(target);
            // The target listens before the host starts, so the first check already finds it.
            using var factory = TestProxy.Start("127.0.0.2");
            var proxyState = factory.Services.GetRequiredService<IInfrastructure>().ProxyState;
            TestProxy.WaitFor(() => proxyState.OperationalState == OperationalState.Working);
            Assert.Equal("2.5.1", proxyState.TargetNetmanVersion);

            // Port 0 gives the requester a free port, which the answer is sent back to.
            using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            foreach (var request in new[] { "first", "second" })
            {
                var data = Encoding.ASCII.GetBytes(request);
                await client.SendAsync(data, data.Length, new IPEndPoint(IPAddress.Loopback, 23232));
                var answer = await client.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
                Assert.Equal("target: " + request, Encoding.ASCII.GetString(answer.Buffer));
            }

            // The log lists the newest request first.
            Assert.Collection(proxyState.RequestsLog,
                entry => Assert.EndsWith(": second", entry),
                entry => Assert.EndsWith(": first", entry));
        }

        [Fact]
        public void SilentTargetIsNotReachableAndNoAddressIsNotConfigured()
        {
            using var factory = TestProxy.Start("127.0.0.2");
            var infrastructure = factory.Services.GetRequiredService<IInfrastructure>();
            TestProxy.WaitFor(() => infrastructure.ProxyState.OperationalState == OperationalState.TargetNotReachable);

            // The empty address changes the config, so the state goes to Checking and the next
            // check ends in NotConfigured.
            infrastructure.UpdateConfig(new NetmanConfig { Address = "", Culture = "en" });
            TestProxy.WaitFor(() => infrastructure.ProxyState.OperationalState == OperationalState.NotConfigured);
        }

        [Fact]
        public void HeldNetmanPortMeansLocalNetmanRunning()
        {
            // Holding the loopback netman port before the host starts makes the proxy's bind fail
            // with AddressAlreadyInUse.
            using var localNetman = new UdpClient(new IPEndPoint(IPAddress.Loopback, 23232));
            using var factory = TestProxy.Start("127.0.0.2");
            var proxyState = factory.Services.GetRequiredService<IInfrastructure>().ProxyState;
            TestProxy.WaitFor(() => proxyState.OperationalState == OperationalState.LocalNetmanRunning);
        }

        [Fact]
        public void UpdateConfigSavesAndAppliesCultureAndLogLevel()
        {
            using var factory = TestProxy.Start("127.0.0.2");
            var infrastructure = factory.Services.GetRequiredService<IInfrastructure>();
            // The test config sets no LogLevel, so Debug starts disabled.
            Assert.False(NLog.LogManager.Configuration.LoggingRules[0].IsLoggingEnabledForLevel(NLog.LogLevel.Debug));

            var changes = infrastructure.UpdateConfig(new NetmanConfig
            {
                Address = "127.0.0.2", Culture = "de", LogLevel = Microsoft.Extensions.Logging.LogLevel.Debug
            });

            // The address is unchanged, so no IPAddressChange flag is set.
            Assert.Equal(ConfigChangeType.CultureChange | ConfigChangeType.LogLevelChange, changes);
            Assert.Contains("\"de\"", File.ReadAllText(TestProxy.ConfigFile));
            // The resource lookup follows the newly applied UI culture.
            Assert.Equal("Englisch", CommonResources.English);
            Assert.True(NLog.LogManager.Configuration.LoggingRules[0].IsLoggingEnabledForLevel(NLog.LogLevel.Debug));
        }
    }
}
