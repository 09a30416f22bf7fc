/*
 * Runs two loops side by side until the host stops, and both share the infrastructure's
 * ProxyState. CheckLoop sets OperationalState from the configured address, from whether the netman
 * port is held locally, and from a "version" probe to the target. RelayLoop takes requests from
 * the broadcaster and logs each one. While the state is Working, it forwards the request to the
 * target over its own UDP client and sends the answer back to the requester. A missing answer sets
 * TargetNotReachable, which stops forwarding until the next check succeeds. Both loops push
 * "UpdateUI" to all hub clients.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PROXY.Enums;
using PROXY.Interfaces;
using PROXY.SignalR;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PROXY.Service
{
    /// <summary>
    /// Checks the target netman and relays the requests that the broadcaster receives to it.
    /// </summary>
    public class BroadcastProxyService : BackgroundService
    {
        /// <summary>
        /// When nothing forces a check, the target is probed once per interval.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// An unreachable target therefore costs about three seconds for each probe or forwarded
        /// request.
        /// </summary>
        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(3);

        private readonly IInfrastructure m_Infrastructure;
        private readonly Broadcaster m_Broadcaster;
        private readonly NetworkInformation m_NetworkInformation;
        private readonly IHubContext<ProxyHub> m_HubContext;
        private readonly ILogger<BroadcastProxyService> m_Logger;

        public BroadcastProxyService(IInfrastructure infrastructure, Broadcaster broadcaster, NetworkInformation networkInformation,
            IHubContext<ProxyHub> hubContext, ILogger<BroadcastProxyService> logger)
        {
            m_Infrastructure = infrastructure;
            m_Broadcaster = broadcaster;
            m_NetworkInformation = networkInformation;
            m_HubContext = hubContext;
            m_Logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The event is static, so this handler is removed in finally; otherwise it would keep
            // this service referenced after stopping.
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            try
            {
                // The service ends only when both loops have ended; on stop, the cancelled delays
                // and receives end them.
                await Task.WhenAll(CheckLoop(stoppingToken), RelayLoop(stoppingToken));
            }
            finally
            {
                NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            }
        }

        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            m_Broadcaster.UpdateReceiver();
        }

        /// <summary>
        /// Checks at start, every CheckInterval, and within a second after the state became Checking
        /// </summary>
        private async Task CheckLoop(CancellationToken stoppingToken)
        {
            // MinValue makes the first pass check at once.
            DateTime lastCheck = DateTime.MinValue;
            while (!stoppingToken.IsCancellationRequested)
            {
                // Checking forces a check on every one-second pass, and CheckTarget always
                // replaces Checking with another state, so a single extra check follows each
                // request.
                if (DateTime.UtcNow - lastCheck >= CheckInterval || m_Infrastructure.ProxyState.OperationalState == OperationalState.Checking)
                {
                    lastCheck = DateTime.UtcNow;
                    await CheckTarget(stoppingToken);
                }

                await Task.Delay(1000, stoppingToken);
            }
        }

        private async Task CheckTarget(CancellationToken stoppingToken)
        {
            var proxyState = m_Infrastructure.ProxyState;
            OperationalState before = proxyState.OperationalState;
            // IPAddress.None marks a config without a target address, so no probe is sent.
            if (m_Infrastructure.Config.IPAddress.Equals(IPAddress.None))
            {
                proxyState.OperationalState = OperationalState.NotConfigured;
            }
            else if (m_NetworkInformation.LocalNetmanRunning)
            {
                proxyState.OperationalState = OperationalState.LocalNetmanRunning;
            }
            else
            {
                // The answer to "version" is taken whole as the target's version; null means no
                // answer within AnswerTimeout.
                string version = await AskTarget("version", stoppingToken);
                if (version == null)
                {
                    proxyState.OperationalState = OperationalState.TargetNotReachable;
                }
                else
                {
                    proxyState.OperationalState = OperationalState.Working;
                    proxyState.TargetNetmanVersion = version;
                }
            }

            m_Logger.LogDebug($"BroadcastProxyService.CheckTarget: {proxyState.OperationalState}");
            // Clients are only told when the state changed; a new version with an unchanged state
            // is not pushed.
            if (proxyState.OperationalState != before)
            {
                await m_HubContext.Clients.All.SendAsync("UpdateUI", stoppingToken);
            }
        }

        private async Task RelayLoop(CancellationToken stoppingToken)
        {
            var proxyState = m_Infrastructure.ProxyState;
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // WaitAsync lets the stop token end the wait even though ReceiveAny takes no
                    // token.
                    UdpReceiveResult received = await m_Broadcaster.ReceiveAny().WaitAsync(stoppingToken);
                    // A result without a buffer is skipped without a log entry or a UI update.
                    if (received.Buffer == null)
                    {
                        continue;
                    }

                    string request = Encoding.ASCII.GetString(received.Buffer);
                    // Every request is logged, whatever the state, with local time and sender.
                    proxyState.AddRequestLog($"{DateTime.Now:G} {received.RemoteEndPoint}: {request}");
                    // Outside Working, requests are only logged and never forwarded.
                    if (proxyState.OperationalState == OperationalState.Working)
                    {
                        string answer = await AskTarget(request, stoppingToken);
                        if (answer != null)
                        {
                            await m_Broadcaster.SendAll(answer, received.RemoteEndPoint);
                        }
                        else
                        {
                            // This stays in effect until CheckLoop's next regular check, up to ten
                            // seconds later, sets Working again.
                            proxyState.OperationalState = OperationalState.TargetNotReachable;
                        }
                    }

                    // Sent after every request so that clients show the new log entry.
                    await m_HubContext.Clients.All.SendAsync("UpdateUI", stoppingToken);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    m_Logger.LogError($"BroadcastProxyService.RelayLoop: {ex}");
                    m_Broadcaster.UpdateReceiver();
                }
            }
        }

        /// <summary>
        /// Sends the request to the target netman and returns its answer, or null when none came
        /// within AnswerTimeout.
        /// </summary>
        private async Task<string> AskTarget(string request, CancellationToken stoppingToken)
        {
            // A fresh client with its own port for each request means the reply read here belongs
            // to this request.
            using var client = new UdpClient();
            byte[] data = Encoding.ASCII.GetBytes(request);
            await client.SendAsync(data, data.Length, new IPEndPoint(m_Infrastructure.Config.IPAddress, NetworkInformation.NetmanPort));
            // The linked source cancels either on stop or after AnswerTimeout, whichever comes
            // first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            timeout.CancelAfter(AnswerTimeout);
            try
            {
                UdpReceiveResult answer = await client.ReceiveAsync(timeout.Token);
                return Encoding.ASCII.GetString(answer.Buffer);
            }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
            {
                m_Logger.LogDebug($"BroadcastProxyService.AskTarget: no answer to '{request}'");
                return null;
            }
        }
    }
}
