/*
 * Keeps one UDP client per entry returned by NetworkInformation.GetUdpClients, each with one
 * pending receive, and lets callers await whichever receive finishes first or send a message
 * through every client. m_Clients and m_ReceiverTaskList are parallel: index i of the task list is
 * the receive started on client i, and both are replaced together under m_Guard. The constructor
 * calls UpdateReceiver, so receives are pending as soon as the instance exists, and calling it
 * again rebuilds the clients.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace PROXY.Service
{
    public class Broadcaster : IDisposable
    {
        private readonly ILogger<Broadcaster> m_Logger;
        private readonly NetworkInformation m_NetworkInformation;
        /// <summary>
        /// Guards m_Clients and m_ReceiverTaskList so they are swapped and read as a matched pair.
        /// </summary>
        private object m_Guard = new object();
        private UdpClient[] m_Clients = new UdpClient[0];
        private List<Task<UdpReceiveResult>> m_ReceiverTaskList = new List<Task<UdpReceiveResult>>();

        public Broadcaster(ILogger<Broadcaster> logger, NetworkInformation networkInformation)
        {
            m_NetworkInformation = networkInformation;
            m_Logger = logger;

            UpdateReceiver();
        }

        public void Dispose()
        {
            lock (m_Guard)
            {
                foreach (var client in m_Clients)
                {
                    client.Close();
                    client.Dispose();
                }
            }
        }

        public async Task<UdpReceiveResult> ReceiveAny()
        {
            m_Logger.LogTrace("Broadcaster.ReceiveAny: waiting for receive...");

            // With no clients there is nothing to await, so the call waits 10 seconds and returns
            // a default result whose RemoteEndPoint and Buffer are null.
            if (m_ReceiverTaskList.Count == 0)
            {
                await Task.Delay(10000);
                return default;
            }

            // Awaited outside the lock; if UpdateReceiver swaps the list meanwhile, the completed
            // task is not found below, no receive is restarted for it, and its result is still
            // returned.
            var receiverTask = await Task.WhenAny(m_ReceiverTaskList);

            m_Logger.LogDebug($"Broadcaster.ReceiveAny: completed {receiverTask.Id} on {(receiverTask.IsCompletedSuccessfully ? receiverTask.Result.RemoteEndPoint : null)}, status {receiverTask.Status}");

            // find which client received results...
            int clientIndex;
            lock (m_Guard)
            {
                for (clientIndex = 0; clientIndex < m_ReceiverTaskList.Count; clientIndex++)
                {
                    if (receiverTask == m_ReceiverTaskList[clientIndex])
                    {
                        m_Logger.LogTrace($"Broadcaster.ReceiveAny: receiver for {clientIndex} = {m_Clients[clientIndex].Client.LocalEndPoint} restarted");
                        // A fresh receive on the same client keeps one pending receive per client,
                        // so the next ReceiveAny call can hear from it again.
                        m_ReceiverTaskList[clientIndex] = m_Clients[clientIndex].ReceiveAsync();
                        break;
                    }
                }
            }

            // The task has already completed; awaiting it returns the datagram or rethrows
            // whatever faulted the receive.
            return await receiverTask;
        }

        public Task SendAll(string message, IPEndPoint destination)
        {
            var taskList = new List<Task>();
            try
            {
                var data = Encoding.ASCII.GetBytes(message);
                var passthroughDestination = new IPEndPoint(IPAddress.Loopback, NetworkInformation.NetmanPort);

                lock (m_Guard)
                {
                    foreach (var client in m_Clients)
                    {
                        try
                        {
                            if (client.EnableBroadcast)
                            {
                                m_Logger.LogDebug($"Broadcaster.SendAll: Sending message '{message}' to {destination} from {client.Client.LocalEndPoint}");
                                taskList.Add(client.SendAsync(data, data.Length, destination));
                            }
                            else if (destination.Address.Equals(IPAddress.Broadcast))
                            {
                                m_Logger.LogDebug($"Broadcaster.SendAll: Sending message '{message}' to {passthroughDestination} from {client.Client.LocalEndPoint}");
                                taskList.Add(client.SendAsync(data, data.Length, passthroughDestination));
                            }
                        }
                        catch (Exception ex)
                        {
                            m_Logger.LogError($"Broadcaster.SendAll-Inner: {ex}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_Logger.LogError($"Broadcaster.SendAll-Outer: {ex}");
            }

            // Only sends that started are awaited; a send that fails asynchronously faults the
            // returned task, while synchronous errors were already logged above.
            return Task.WhenAll(taskList);
        }

        public void UpdateReceiver()
        {
            m_Logger.LogDebug($"Broadcaster.UpdateReceiver");
            m_NetworkInformation.UpdateCachedInterfaces();

            try
            {
                lock (m_Guard)
                {
                    // Old clients are closed and both collections reset, so if creating new
                    // clients throws, the state is empty and matched rather than pointing at
                    // closed clients.
                    if (m_Clients != null)
                    {
                        m_Logger.LogDebug($"Broadcaster.UpdateReceiver: Dispose old receiver");
                        foreach (var client in m_Clients)
                        {
                            client.Close();
                            client.Dispose();
                        }

                        m_Clients = new UdpClient[0];
                        m_ReceiverTaskList = new List<Task<UdpReceiveResult>>();
                    }

                    m_Logger.LogDebug($"Broadcaster.UpdateReceiver: Creating new receiver and receiver tasks");
                    m_Clients = m_NetworkInformation.GetUdpClients().ToArray();

                    m_ReceiverTaskList = new List<Task<UdpReceiveResult>>();
                    foreach (var client in m_Clients)
                    {
                        var clientTask = client.ReceiveAsync();
                        m_ReceiverTaskList.Add(clientTask);
                    }
                }

                m_Logger.LogDebug($"Broadcaster.UpdateReceiver: Created {m_Clients.Length} new receiver and {m_ReceiverTaskList.Count} receiver tasks");
            }
            catch (Exception ex)
            {
                m_Logger.LogError($"Broadcaster.UpdateReceiver: {ex}");
            }
        }
    }
}
