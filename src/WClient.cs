/*
 * Sends card ids as text messages over a WebSocket to the address in settings, connecting at
 * construction and reconnecting before a send whenever the connection is down.
 */
using System;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using LormeDor.Front.Plugins.ACS.HikLock.Properties;
using Resto.Front.Api.V6;
using WebSocketSharp;

namespace LormeDor.Front.Plugins.ACS.HikLock
{
    public class WClient : IDisposable
    {
        public WebSocket Client;
        public WClient()
        {
            Client = new WebSocket("ws://" + Settings.Default.WebSocketAddress + "/");
            Client.Connect();
            PluginContext.Log.Info($"Client initiated on adress {Client.Url}");
        }

        public void SendCard(string cardId)
        {
            // Reconnecting here lets a dropped connection recover on the next send.
            if(!Client.IsAlive){
                Client.Connect();
            }
            Client.Send(cardId);
        }

        public void Dispose()
        {
            Client.Close();
        }
    }
}
