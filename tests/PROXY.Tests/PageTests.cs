/*
 * Integration tests that host the whole program through TestProxy and drive the Index page over
 * HTTP and the hub over SignalR. Post gets a fresh antiforgery token before each form post, so
 * tests can post the configuration form and the activate handler as a browser would. The
 * assertions check the rendered markup, the saved config file, and the shared infrastructure state
 * taken from the host's services.
 */
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using PROXY.Enums;
using PROXY.Interfaces;
using PROXY.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace PROXY.Tests
{
    public class PageTests
    {
        /// <summary>
        /// Posts the form fields with the antiforgery token of a fresh GET and returns the page
        /// </summary>
        public static async Task<string> Post(HttpClient client, string path, Dictionary<string, string> fields)
        {
            // The same HttpClient keeps the antiforgery cookie that this GET sets, so the token
            // and cookie match on the POST.
            var page = await client.GetStringAsync("/");
            fields["__RequestVerificationToken"] = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            var response = await client.PostAsync(path, new FormUrlEncodedContent(fields));
            // A failed post throws here, so a page with validation messages still arrives as a
            // successful response.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task IndexShowsStateAndRequestsLog()
        {
            // An empty address leaves the proxy unconfigured, which the page shows as a warning.
            using var factory = TestProxy.Start("");
            var proxyState = factory.Services.GetRequiredService<IInfrastructure>().ProxyState;
            proxyState.AddRequestLog("a logged request");

            var page = await factory.CreateClient().GetStringAsync("/");

            // The expected text is built from the state's own Description, so the test follows
            // that text instead of repeating it.
            Assert.Contains($"<p class=\"text-warning\"><i class=\"fas fa-exclamation-triangle\"></i> {proxyState.Description}</p>", page);
            Assert.Contains("<dd>a logged request</dd>", page);
        }

        [Fact]
        public async Task ValidPostSavesAndInvalidPostShowsTheMessage()
        {
            using var factory = TestProxy.Start("127.0.0.2");
            var client = factory.CreateClient();
            var saved = File.ReadAllText(TestProxy.ConfigFile);

            // An IPv6 address fails validation; the unchanged file shows that nothing was saved.
            var page = await Post(client, "/", new Dictionary<string, string> { ["Config.Address"] = "::1", ["Config.Culture"] = "de", ["Config.LogLevel"] = "Information" });
            Assert.Contains(CommonResources.ValidationInvalidIPv4, page);
            Assert.Equal(saved, File.ReadAllText(TestProxy.ConfigFile));

            // The second post is valid, so the address is saved and the culture "de" is applied.
            await Post(client, "/", new Dictionary<string, string> { ["Config.Address"] = "127.0.0.3", ["Config.Culture"] = "de", ["Config.LogLevel"] = "Information" });
            Assert.Contains("127.0.0.3", File.ReadAllText(TestProxy.ConfigFile));
            // The next GET renders in German once the culture has been applied.
            Assert.Contains("Speichern", await client.GetStringAsync("/"));
        }

        [Fact]
        public async Task LicenseStartsUnlicensedAndActivationIsRefused()
        {
            using var factory = TestProxy.Start("");
            var client = factory.CreateClient();
            var license = factory.Services.GetRequiredService<IInfrastructure>().LicenseProvider;
            // The licence provider starts as NoLicense when the infrastructure is created.
            Assert.Contains($"<p class=\"text-danger\"><i class=\"fas fa-times-circle\"></i> {CommonResources.LicenseNoLicense}</p>", await client.GetStringAsync("/"));

            // The handler query selects OnPostActivate, and the two fields bind to its key
            // parameters.
            var page = await Post(client, "/?handler=Activate", new Dictionary<string, string> { ["ActivationKey"] = "activation", ["ComputerKey"] = "computer" });

            Assert.Equal(LicenseState.FailedToActivate, license.LicenseState);
            // The refusal text contains the computer ID, so it can be matched here.
            Assert.Contains(license.ComputerId, license.LicenseInfo);
            Assert.Contains($"<p class=\"text-danger\"><i class=\"fas fa-times-circle\"></i> {license.LicenseInfo}</p>", page);
            // The configured address is empty, yet the activation page shows no address error
            // because the configuration form is not posted.
            Assert.DoesNotContain(CommonResources.ValidationAddressIsEmpty, page);
        }

        [Fact]
        public async Task SendMessageReachesTheClientsAsUpdateUI()
        {
            using var factory = TestProxy.Start("");
            var connection = new HubConnectionBuilder()
                .WithUrl(new Uri(factory.Server.BaseAddress, "proxyhub"), options =>
                {
                    // The in-memory test server is only reached through its handler, so long
                    // polling is used as the transport.
                    options.Transports = HttpTransportType.LongPolling;
                    options.HttpMessageHandlerFactory = _ => factory.Server.CreateHandler();
                })
                .Build();
            // The handler completes this on the first UpdateUI; later calls to TrySetResult are
            // ignored.
            var updated = new TaskCompletionSource();
            connection.On("UpdateUI", () => updated.TrySetResult());

            await connection.StartAsync();
            await connection.InvokeAsync("SendMessage");
            // Fails after ten seconds if UpdateUI never arrives.
            await updated.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await connection.DisposeAsync();
        }
    }
}
