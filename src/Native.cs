/*
 * Declares the delegate types for the events of Client, Server and PluginManager. Each delegate
 * passes the raising object first, then the connection or plugin. Data events also pass the
 * incoming message, which is recycled after the handler returns, so it must be read during the
 * call.
 */
using ZALDENEX.Libiray.Network;
using Lidgren.Network;
using ZALDENEX.Libiray.Plugins;

namespace ZALDENEX.Libiray
{
    public class Native
    {
        public delegate void Handler_Client_OnConnectionStatus(Client client, NetConnection connection);

        public delegate void Handler_Client_OnReceivedMessage(Client client, NetConnection connection,
            NetIncomingMessage message);

        public delegate void Handler_PluginManager_OnLoadPlugin(PluginManager manager, Plugin plugin);

        public delegate void Handler_PluginManager_OnUnloadPlugin(PluginManager manager, Plugin plugin);

        public delegate void Handler_Server_OnConnectionStatus(Server server, NetConnection connection);

        public delegate void Handler_Server_OnReceivedMessage(Server server, NetConnection connection,
            NetIncomingMessage message);
    }
}
