/*
 * Any caller of SendMessage makes every connected client receive an argument-less UpdateUI
 * message.
 */
using Microsoft.AspNetCore.SignalR;
using PROXY.Model;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace PROXY.SignalR
{
    public class ProxyHub : Hub
    {
        public async Task SendMessage()
        {
            await Clients.All.SendAsync("UpdateUI");
        }
    }
}
