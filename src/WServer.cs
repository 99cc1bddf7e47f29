/*
 * Hosts a WebSocket server on the configured settings address, and its root service passes the
 * Data of each received message to HikLockPlugin.HandleCardMessage. It pairs with WClient, which
 * sends card ids to the same address.
 */
using System;
using LormeDor.Front.Plugins.ACS.HikLock;
using LormeDor.Front.Plugins.ACS.HikLock.Properties;
using Resto.Front.Api.V6;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LormeDor.Front.Plugins.ACS.HikLock
{
    public class WServer: IDisposable
    {
        public WebSocketServer Server;
        public WServer()
        {
            // KeepClean false stops the server from periodically closing inactive sessions.
            Server = new WebSocketServer("ws://" + Settings.Default.WebSocketAddress)
            {
                KeepClean = false
            };
            Server.AddWebSocketService<CardApi>("/");
            Server.Start();
            PluginContext.Log.Info($@"Server initiated on adress ws://{Server.Address}:{Server.Port}");
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    public class CardApi : WebSocketBehavior
    {
        /// <summary>
        /// Runs for each message on a root-path session, and nothing is sent back to the client.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            PluginContext.Log.Info("Got message: " + e.Data);
            HikLockPlugin.HandleCardMessage(e.Data);
        }

        protected override void OnOpen()
        {
        }
    }
}
